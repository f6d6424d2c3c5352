/* Stand-in for the Ixrinix fiscal printer and its driver FiscalUnit.dll (built as an ELF shared object under the
   name the plug-in loads). It keeps the printer's state in memory: the open document and its items, the cashier,
   the counters, the VAT table, payment names, header and footer; it prints to a tape file (path in the environment
   variable FISCALUNIT_TAPE, default FiscalUnit.tape.txt in the working folder) and returns 0 or an error code.
   A printer fault (out of paper, cover open) is the error code in the environment variable FISCALUNIT_FAULT. */
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERR_PRINTER 0x01      /* out of paper or cover open */
#define ERR_NO_RECEIPT 0x10   /* no fiscal receipt is open */
#define ERR_DOC_OPEN 0x11     /* a document is already open */
#define ERR_SHORT_PAY 0x12    /* payments less than the total, or non-cash payments more than it */
#define ERR_NO_CASH 0x13      /* not enough cash in the drawer */
#define ERR_CLOSE_DOC 0x14    /* a document is open: close or cancel it first */
#define ERR_VAT 0x15          /* VAT id not programmed */
#define ERR_VOID 0x16         /* no item to void */
#define ERR_NO_NONFISCAL 0x17 /* no non-fiscal document is open */
#define ERR_REGISTER 0x18     /* no such payment register */
#define ERR_PARAMETER 0x19    /* invalid parameter */
#define ERR_NO_CLERK 0x1A     /* no cashier is registered */

#define FIELD 28
#define MAX_ITEMS 512

enum { DOC_NONE, DOC_FISCAL, DOC_NONFISCAL, DOC_NOPRINT };

static const char *serial_number = "IX00012345";
static const char *vat_rates[4] = { "21.00", "12.00", "5.00", "0.00" };
static const char *payment_names[8] = { "Card", "Credit", "Voucher", "Cheque", "Transfer", "Bonus", "Gift card", "Other" };
static const struct { unsigned char attribute; const char *text; } header[] = {
    { 0xC0, "IXRINIX DEMO RESTAURANT" }, { 0xC0, "Riga, Brivibas iela 1" }, { 0x40, "VAT reg. LV40000000000" } };
static const char *footer = "Thank you!\r\nWelcome back";

static int doc = DOC_NONE;
static struct { int position; long long total; int voided; } items[MAX_ITEMS];
static int item_count;
static long long doc_deposits_in, doc_deposits_out;
static char clerk[256];
static long long cash, sales, refunds, deposits_in, deposits_out; /* in cents */
static int next_document = 1, session = 1, zreports;

static long long cents(double value) { return llround(value * 100.0); }

static void tape(const char *format, ...)
{
    const char *path = getenv("FISCALUNIT_TAPE");
    FILE *file = fopen(path != NULL && *path ? path : "FiscalUnit.tape.txt", "a");
    if (file == NULL)
        return;
    va_list args;
    va_start(args, format);
    vfprintf(file, format, args);
    va_end(args);
    fputc('\n', file);
    fclose(file);
}

#define MONEY(value) (value) < 0 ? "-" : "", llabs(value) / 100, llabs(value) % 100

static int printer_fault(void)
{
    const char *code = getenv("FISCALUNIT_FAULT");
    return code != NULL ? atoi(code) : 0;
}

static long long receipt_total(void)
{
    long long total = 0;
    for (int i = 0; i < item_count; i++)
        if (!items[i].voided)
            total += items[i].total;
    return total;
}

static int close_document(void)
{
    doc = DOC_NONE;
    item_count = 0;
    next_document++;
    return 0;
}

static int fill(int type, char *data, int len)
{
    int fault = printer_fault();
    char text[2048];
    int n = 0;
    memset(data, 0, len);
    switch (type) {
    case 1: n = snprintf(text, sizeof text, "%s", serial_number); break;
    case 2: n = snprintf(text, sizeof text, "%d", fault == 0); break;
    case 3: n = snprintf(text, sizeof text, "1"); break;
    case 4: n = snprintf(text, sizeof text, "%d", next_document); break;
    case 5: n = snprintf(text, sizeof text, "%d", session); break;
    case 6: n = snprintf(text, sizeof text, "0%c%s%lld.%02lld", FIELD, MONEY(cash)); break;
    case 7: n = snprintf(text, sizeof text, "%d", zreports); break;
    case 9:
        n = snprintf(text, sizeof text, "%c%c%c%c%d", doc == DOC_NONE ? 0 : 2, FIELD, fault ? 1 : 0, FIELD, fault);
        break;
    case 10:
        for (size_t i = 0; i < sizeof header / sizeof header[0]; i++)
            n += snprintf(text + n, sizeof text - n, "%s%c%c%s", i ? "\x1c" : "", header[i].attribute, FIELD, header[i].text);
        break;
    case 11: n = snprintf(text, sizeof text, "%lld", sales); break;
    case 12: n = snprintf(text, sizeof text, "%s%lld.%02lld", MONEY(refunds)); break;
    case 13: n = snprintf(text, sizeof text, "%s%lld.%02lld", MONEY(deposits_in)); break;
    case 14: n = snprintf(text, sizeof text, "%s%lld.%02lld", MONEY(deposits_out)); break;
    case 20: n = snprintf(text, sizeof text, "%s", footer); break;
    case 40: case 41: case 42: case 43:
        n = snprintf(text, sizeof text, "%d%c%s", type - 40, FIELD, vat_rates[type - 40]);
        break;
    case 60: case 61: case 62: case 63: case 64: case 65: case 66: case 67:
        n = snprintf(text, sizeof text, "%d%c%s", type - 60, FIELD, payment_names[type - 60]);
        break;
    default:
        return ERR_PARAMETER;
    }
    memcpy(data, text, n < len ? n : len);
    return 0;
}

int GetFiscalInfo(int type, char *data) { return fill(type, data, 1024); }

int GetFiscalInfoEx(int type, char *data, int len) { return fill(type, data, len); }

int SetClerk(int attribute, const char *name, int type, int print, int login)
{
    if (login)
        snprintf(clerk, sizeof clerk, "%s", name);
    else if (strcmp(clerk, name) == 0)
        clerk[0] = 0;
    if (print)
        tape("Cashier: %s %s", clerk, login ? "logged in" : "logged out");
    return 0;
}

int ResetFiscal(void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONE)
        tape("**** DOCUMENT CANCELLED ****");
    doc = DOC_NONE;
    item_count = 0;
    doc_deposits_in = doc_deposits_out = 0;
    return 0;
}

int BeginFiscalReceipt(void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONE)
        return ERR_DOC_OPEN;
    if (!clerk[0])
        return ERR_NO_CLERK;
    doc = DOC_FISCAL;
    item_count = 0;
    tape("==== RECEIPT #%d ====  Cashier: %s", next_document, clerk);
    return 0;
}

int PrintRecNewItem(int position, const char *description, double quantity, double unit_price, int tax_id,
    const char *unit, int depart, int discount_type, double discount_amount, const char *discount_comment, const char *code)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL)
        return ERR_NO_RECEIPT;
    if (tax_id < 0 || tax_id > 4)
        return ERR_VAT;
    long long total = llround(quantity * unit_price * 100.0) + (discount_type == 1 ? cents(discount_amount) : 0);
    if (quantity <= 0 || total < 0 || item_count == MAX_ITEMS)
        return ERR_PARAMETER;
    items[item_count].position = position;
    items[item_count].total = total;
    items[item_count++].voided = 0;
    tape("%3d %s [%s] %.3f x %.2f  VAT%d  dept %d", position, description, code, quantity, unit_price, tax_id, depart + 1);
    if (discount_type == 1 && discount_amount != 0)
        tape("      discount %s%lld.%02lld", MONEY(cents(discount_amount)));
    tape("      = %s%lld.%02lld", MONEY(total));
    return 0;
}

int DiscountAdditionForItem(int discount_type, double amount)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL || item_count == 0)
        return ERR_NO_RECEIPT;
    if (discount_type == 1)
        items[item_count - 1].total += cents(amount);
    tape("      change %s%lld.%02lld", MONEY(cents(amount)));
    return 0;
}

int PrintItemNewVoid(int position, int position_void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL)
        return ERR_NO_RECEIPT;
    for (int i = 0; i < item_count; i++)
        if (items[i].position == position_void && !items[i].voided) {
            items[i].voided = 1;
            tape("%3d VOID of %d  -%lld.%02lld", position, position_void, items[i].total / 100, items[i].total % 100);
            return 0;
        }
    return ERR_VOID;
}

int PrintCommentLine(const char *line, int attribute)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL)
        return ERR_NO_RECEIPT;
    tape("    %s", line);
    return 0;
}

static int close_receipt(int refund, double *payments)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL)
        return ERR_NO_RECEIPT;
    long long total = receipt_total(), paid = 0, non_cash = 0;
    for (int i = 0; i < 9; i++) {
        if (payments[i] < 0)
            return ERR_PARAMETER;
        paid += cents(payments[i]);
        if (i > 0)
            non_cash += cents(payments[i]);
    }
    if (paid < total || non_cash > total)
        return ERR_SHORT_PAY;
    long long cash_part = cents(payments[0]) - (paid - total);
    if (refund && cash_part > cash)
        return ERR_NO_CASH;
    tape("%s TOTAL %s%lld.%02lld", refund ? "REFUND" : "", MONEY(total));
    if (payments[0] != 0)
        tape("  CASH %s%lld.%02lld", MONEY(cents(payments[0])));
    for (int i = 1; i < 9; i++)
        if (payments[i] != 0)
            tape("  %s %s%lld.%02lld", payment_names[i - 1], MONEY(cents(payments[i])));
    if (paid > total)
        tape("  CHANGE %s%lld.%02lld", MONEY(paid - total));
    if (refund) {
        refunds += total;
        cash -= cash_part;
    } else {
        sales += total;
        cash += cash_part;
    }
    tape("==== FISCAL #%d ====", next_document);
    return close_document();
}

int EndFiscalReceiptCurrEx(double cash_sum, double c1, double c2, double c3, double c4, double c5, double c6,
    double c7, double c8, double cur1, double cur2, double cur3)
{
    double payments[9] = { cash_sum, c1, c2, c3, c4, c5, c6, c7, c8 };
    return close_receipt(0, payments);
}

int GoodsReturnCurrEx(double cash_sum, double c1, double c2, double c3, double c4, double c5, double c6,
    double c7, double c8, double cur1, double cur2, double cur3)
{
    double payments[9] = { cash_sum, c1, c2, c3, c4, c5, c6, c7, c8 };
    return close_receipt(1, payments);
}

int EndPreReceipt(void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_FISCAL)
        return ERR_NO_RECEIPT;
    tape("BILL TOTAL %s%lld.%02lld", MONEY(receipt_total()));
    tape("==== NOT A FISCAL RECEIPT #%d ====", next_document);
    return close_document();
}

static int begin_non_fiscal(int kind)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONE)
        return ERR_DOC_OPEN;
    doc = kind;
    doc_deposits_in = doc_deposits_out = 0;
    tape(kind == DOC_NONFISCAL ? "---- NON-FISCAL #%d ----" : "---- NON-FISCAL #%d: REGISTERED, NOT PRINTED ----", next_document);
    return 0;
}

int BeginNonFiscalReceipt(void) { return begin_non_fiscal(DOC_NONFISCAL); }

int BeginNonFiscalReceiptIIKO(void) { return begin_non_fiscal(DOC_NOPRINT); }

static int non_fiscal_line(const char *line, int kind)
{
    if (printer_fault())
        return printer_fault();
    if (doc != kind)
        return ERR_NO_NONFISCAL;
    tape(kind == DOC_NONFISCAL ? "%s" : "| %s", line);
    return 0;
}

int PrintNonFiscalLine(const char *line, int attribute) { return non_fiscal_line(line, DOC_NONFISCAL); }

int PrintNonFiscalLineIIKO(const char *line, int attribute) { return non_fiscal_line(line, DOC_NOPRINT); }

static int deposit(const char *name, double quantity, double price, int refund)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONFISCAL)
        return ERR_NO_NONFISCAL;
    long long sum = llround(quantity * price * 100.0);
    if (quantity <= 0 || sum < 0)
        return ERR_PARAMETER;
    *(refund ? &doc_deposits_out : &doc_deposits_in) += sum;
    tape("%s %s %.3f x %.2f = %lld.%02lld", refund ? "DEPOSIT REFUND" : "DEPOSIT", name, quantity, price, sum / 100, sum % 100);
    return 0;
}

int PrintDepositReceive(const char *name, double quantity, double price) { return deposit(name, quantity, price, 0); }

int PrintDepositRefund(const char *name, double quantity, double price) { return deposit(name, quantity, price, 1); }

int EndNonFiscalReceipt(void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONFISCAL)
        return ERR_NO_NONFISCAL;
    if (doc_deposits_out > cash + doc_deposits_in)
        return ERR_NO_CASH;
    deposits_in += doc_deposits_in;
    deposits_out += doc_deposits_out;
    cash += doc_deposits_in - doc_deposits_out;
    tape("---- END #%d ----", next_document);
    return close_document();
}

int EndNonFiscalDocNoPrint(void)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NOPRINT)
        return ERR_NO_NONFISCAL;
    tape("---- END #%d (NOT PRINTED) ----", next_document);
    return close_document();
}

static int money_move(int payment_id, double sum, int out)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONE)
        return ERR_CLOSE_DOC;
    if (payment_id != 0)
        return ERR_REGISTER;
    if (sum <= 0)
        return ERR_PARAMETER;
    if (out && cents(sum) > cash)
        return ERR_NO_CASH;
    cash += out ? -cents(sum) : cents(sum);
    tape("==== %s %lld.%02lld #%d ====", out ? "PAY OUT" : "PAY IN", cents(sum) / 100, cents(sum) % 100, next_document);
    next_document++;
    return 0;
}

int MoneyInCurr(int payment_id, double sum) { return money_move(payment_id, sum, 0); }

int MoneyOutCurr(int payment_id, double sum) { return money_move(payment_id, sum, 1); }

int OpenCashDrawer(void)
{
    if (printer_fault())
        return printer_fault();
    tape("[cash drawer opened]");
    return 0;
}

static int report(int z)
{
    if (printer_fault())
        return printer_fault();
    if (doc != DOC_NONE)
        return ERR_CLOSE_DOC;
    tape("==== %s REPORT #%d  session %d ====", z ? "Z" : "X", z ? zreports + 1 : next_document, session);
    tape("  SALES %s%lld.%02lld", MONEY(sales));
    tape("  REFUNDS %s%lld.%02lld", MONEY(refunds));
    tape("  DEPOSITS IN %s%lld.%02lld  OUT %s%lld.%02lld", MONEY(deposits_in), MONEY(deposits_out));
    tape("  CASH %s%lld.%02lld", MONEY(cash));
    if (z) {
        sales = refunds = deposits_in = deposits_out = cash = 0;
        zreports++;
        session++;
    }
    next_document++;
    return 0;
}

int PrintXReport(void) { return report(0); }

int PrintZReport(void) { return report(1); }

int SendOrderEvent(const char *xml)
{
    if (printer_fault())
        return printer_fault();
    if (!clerk[0])
        return ERR_NO_CLERK;
    tape("[order event, cashier %s]\n%s", clerk, xml);
    return 0;
}

int PrintQRCode(int size, int alignment, const char *data)
{
    if (printer_fault())
        return printer_fault();
    if (doc == DOC_NONE)
        return ERR_NO_NONFISCAL;
    tape("[QR code size %d] %s", size, data);
    return 0;
}

int PrintBarCodeTG2480(int type, int hri, int height, int width, const char *code)
{
    if (printer_fault())
        return printer_fault();
    if (doc == DOC_NONE)
        return ERR_NO_NONFISCAL;
    tape("[barcode type %d] %s", type, code);
    return 0;
}
