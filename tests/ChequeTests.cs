/*
 * Drives the fiscal register device through cheque, bill, report, cash-movement and text-printing
 * tasks. Each test builds a Rig, prepares orders or tasks with it, then checks three things: the
 * printed tape, the register counters returned by the device, and the messages of any
 * DeviceException thrown. Most tests take a GetCashRegisterData snapshot just before the operation
 * and compare the counters with it, so earlier activity on the register does not affect the
 * expected sums. All expected amounts are derived from the item prices set up inside each test.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Xunit;

namespace Brarovo.Front.Api.GarmeZa.Tests
{
    public class ChequeTests
    {
        [Fact]
        public void ChequePrintsItemsServiceChargeStornoAndPaymentsAfterTheOrderEvents()
        {
            // The setting lists the service article as 00777 while the product number is 777, yet
            // the service charge lines asserted below still print under [777].
            using (var rig = new Rig(start: false, settings: Rig.Settings(("ServiceChargeArticles", "00777"))))
            {
                var service = new Product { Name = "Service 10%", Number = "777", Price = 0 };
                Rig.Host.Products.Add(service);
                var soup = rig.Item("Soup", 4.50m, 2);
                var tea = rig.Item("Tea", 2m);
                var order = rig.Order(soup, tea, rig.Item("Cake", 3m));
                Rig.Host.Products.AddRange(order.Items.OfType<OrderProductItem>().Select(i => i.Product));
                Rig.Host.ChangeOrder(order);
                order.Items.RemoveAt(2);
                Rig.Host.ChangeOrder(order);
                // Start comes only after both order changes, and the cashier is set while uploads
                // fail. The ItemsDelete event for the removed Cake is therefore still unsent when
                // DoCheque runs, and the tape check below shows it is printed before the receipt.
                rig.Device.Start();
                var before = rig.Device.GetCashRegisterData();
                rig.WhileUploadFails(() => Rig.Host.ChangeCurrentUser(rig.Cashier));
                var task = rig.Cheque(order);
                task.Sales[0].DiscountSum = 1m;
                task.Sales[1].Comment = "No sugar";
                // The lines are Soup 2 x 4.50 = 9.00 and Tea 2.00. The asserted extra discounts
                // 0.45 and 0.10 are the 0.55 discount split 9 : 2, and the 0.90 and 0.20 service
                // lines are the 1.10 increase split the same way. Soup therefore shows -1.45
                // together with its own 1.00.
                task.DiscountSum = 0.55m;
                task.IncreaseSum = 1.10m;
                task.CardPayments.Add(new ChequeCardPayment { Sum = 5m, PaymentRegisterId = "2" });
                task.CashPayment = 10m;
                task.TextBeforeCheque = new XElement("doc", new XElement("f0", "Good evening"));
                task.TextAfterCheque = new XElement("doc", new XElement("f0", "Bon appetit"));

                var result = rig.Device.DoCheque(task, rig.View, null);

                var tape = rig.Tape;
                // IndexOf returns -1 when text is absent, which falls outside every range, so
                // these checks also prove presence. They fix the order: ItemsDelete event, receipt
                // header, text before the cheque, Soup, the Tea comment, text after the cheque.
                Assert.InRange(tape.IndexOf("<eventType>ItemsDelete</eventType>"), 0, tape.IndexOf("==== RECEIPT"));
                Assert.InRange(tape.IndexOf("Good evening"), tape.IndexOf("==== RECEIPT"), tape.IndexOf("Soup [04] 2.000 x 4.50"));
                Assert.InRange(tape.IndexOf("    No sugar"), tape.IndexOf("Tea ["), tape.IndexOf("Bon appetit"));
                Assert.Contains("discount -1.45", tape);
                Assert.Contains("discount -0.10", tape);
                Assert.Contains("Service 10% [777] 1.000 x 0.90", tape);
                Assert.Contains("Service 10% [777] 1.000 x 0.20", tape);
                // The Cake removed from the order (3.00) appears as a void line on the cheque.
                Assert.Matches(@"VOID of \d+  -3.00", tape);
                Assert.Contains("Bon appetit", tape);
                Assert.Contains("Voucher 5.00", tape);
                // Due is 11.00 - 1.00 - 0.55 + 1.10 = 10.55. Paying 5.00 by card and 10.00 in cash
                // gives 4.45 change, so the drawer grows by 10.00 - 4.45 = 5.55 and income by
                // 10.55.
                Assert.Contains("CHANGE 4.45", tape);
                Assert.Equal(before.TotalIncomeSum + 10.55m, result.TotalIncomeSum);
                Assert.Equal(before.CashSum + 5.55m, result.CashSum);
                Assert.Equal(before.DocumentNumber + 1, result.DocumentNumber);
            }
        }

        [Fact]
        public void ChequeIsRefusedForUnknownVatBadCardRegisterAndUnreturnedPrepayments()
        {
            using (var rig = new Rig())
            {
                // Each task comes from the same one-item order and differs in one field. All four
                // must be rejected before anything fiscal is printed, as the final RECEIPT check
                // confirms.
                var order = rig.Order(rig.Item("Tea", 2m));
                var unknownVat = rig.Cheque(order);
                unknownVat.Sales[0].Vat = 7m;
                var badRegister = rig.Cheque(order);
                badRegister.CardPayments.Add(new ChequeCardPayment { Sum = 2m, PaymentRegisterId = "8" });
                var namedRegister = rig.Cheque(order);
                namedRegister.CardPayments.Add(new ChequeCardPayment { Sum = 2m, PaymentRegisterId = "card" });
                var prepaid = rig.Cheque(order);
                prepaid.PrepaymentSum = 2m;

                Assert.Equal("VAT rate 7 is not supported by the fiscal register",
                    Assert.Throws<DeviceException>(() => rig.Device.DoCheque(unknownVat, rig.View, null)).Message);
                // Register ids 8 and card are both refused, and the message quotes the offending
                // id.
                Assert.Contains("\"8\"", Assert.Throws<DeviceException>(() => rig.Device.DoCheque(badRegister, rig.View, null)).Message);
                Assert.Contains("\"card\"", Assert.Throws<DeviceException>(() => rig.Device.DoCheque(namedRegister, rig.View, null)).Message);
                Assert.Equal("Prepayments of the order are not returned",
                    Assert.Throws<DeviceException>(() => rig.Device.DoCheque(prepaid, rig.View, null)).Message);
                Assert.DoesNotContain("RECEIPT", rig.Tape);
            }
        }

        [Fact]
        public void RefundChequeMovesRefundsAndCashAndPrinterErrorsCarryTheirResxText()
        {
            using (var rig = new Rig())
            {
                var order = rig.Order(rig.Item("Tea", 2m, 3));
                var refund = rig.Cheque(order);
                refund.IsRefund = true;
                refund.CashPayment = 6m;

                // The Z report comes first, leaving the drawer without cash. The 6.00 refund (3 x
                // 2.00) then fails with internal code 0x13. After a 10.00 pay-in it succeeds,
                // leaving 4.00 in the drawer and income at -6.00.
                rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View);
                var error = Assert.Throws<DeviceException>(() => rig.Device.DoCheque(refund, rig.View, null));
                Assert.Equal(0x13, error.InternalErrorCode);
                Assert.Equal("Not enough cash in the drawer", error.Message);

                rig.Device.DoPayIn(new PayInTask { Sum = 10m }, rig.Cashier, rig.View);
                var result = rig.Device.DoCheque(refund, rig.View, null);

                Assert.Contains("REFUND TOTAL 6.00", rig.Tape);
                Assert.Equal(4m, result.CashSum);
                Assert.Equal(-6m, result.TotalIncomeSum);
            }
        }

        [Fact]
        public void PrepaymentChequeTakesOrRefundsADepositInCashOnly()
        {
            using (var rig = new Rig())
            {
                // Adding any id to PrepaymentIds makes the sale print as a deposit: 2 x 50.00 =
                // 100.00 taken in cash.
                var task = rig.Cheque(rig.Order(rig.Item("Banquet", 50m, 2)));
                task.PrepaymentIds.Add(Guid.NewGuid());
                task.CashPayment = 100m;
                var before = rig.Device.GetCashRegisterData();

                var result = rig.Device.DoCheque(task, rig.View, null);
                task.IsRefund = true;
                // The same task is reused as a refund with the line sum cut to 30.00, printed as 2
                // x 15.00, so income ends 100 - 30 = 70 above the snapshot.
                task.Sales[0].Sum = 30m;
                var refunded = rig.Device.DoCheque(task, rig.View, null);
                // A card payment of any amount makes the prepayment task fail with the cash-only
                // message.
                task.CardPayments.Add(new ChequeCardPayment { Sum = 1m, PaymentRegisterId = "0" });

                Assert.Contains("DEPOSIT Banquet 2.000 x 50.00 = 100.00", rig.Tape);
                Assert.Contains("DEPOSIT REFUND Banquet 2.000 x 15.00 = 30.00", rig.Tape);
                Assert.Equal(before.CashSum + 100m, result.CashSum);
                Assert.Equal(before.TotalIncomeSum + 70m, refunded.TotalIncomeSum);
                Assert.Equal("Only cash payment is allowed for a prepayment",
                    Assert.Throws<DeviceException>(() => rig.Device.DoCheque(task, rig.View, null)).Message);
            }
        }

        [Fact]
        public void BillGroupsGuestsAndVoidsDeletedItemsWithoutMovingCounters()
        {
            using (var rig = new Rig())
            {
                var order = rig.Order(rig.Item("Soup", 4m), rig.Item("Tea", 2m), rig.Item("Water", 1m));
                // Water is marked deleted and its events are flushed before the bill.
                order.Items.OfType<OrderProductItem>().Last().Deleted = true;
                Rig.Host.ChangeOrder(order);
                Rig.Eventually(() => rig.SendEventsCount == 0);
                var task = rig.Cheque(order);
                // Removing the third sale leaves Soup and Tea, so the bill totals 4.00 + 2.00 =
                // 6.00 while Water (1.00) still shows as a void of position 3.
                task.Sales.RemoveAt(2);
                task.Sales[0].GuestName = "Guest 1";
                task.Sales[1].GuestName = "Guest 2";
                var before = rig.Device.GetCashRegisterData();

                var result = rig.Device.DoBillCheque(task, rig.View);

                var tape = rig.Tape;
                Assert.Contains("Guest: Guest 1", tape);
                Assert.Matches(@"Total Guest 2 +2[.,]00", tape);
                Assert.Matches(@"VOID of 3  -1.00", tape);
                Assert.Contains("BILL TOTAL 6.00", tape);
                // A bill leaves the income counter unchanged.
                Assert.Equal(before.TotalIncomeSum, result.TotalIncomeSum);

                // With IsRefund set the bill prints nothing, so the tape stays identical. A null
                // CashierName is refused.
                task.IsRefund = true;
                rig.Device.DoBillCheque(task, rig.View);
                Assert.Equal(tape, rig.Tape);
                task.CashierName = null;
                Assert.Equal("No cashier is registered", Assert.Throws<DeviceException>(() => rig.Device.DoBillCheque(task, rig.View)).Message);
            }
        }

        [Fact]
        public void ZReportZeroesTheDayAndXReportOnlyPrints()
        {
            using (var rig = new Rig())
            {
                // The X report returns counters that include the 10.00 pay-in without closing the
                // day. The Z report then returns zero cash and a session number one higher, and
                // neither report raises a popup.
                var before = rig.Device.GetCashRegisterData();
                rig.Device.DoPayIn(new PayInTask { Sum = 10m }, rig.Cashier, rig.View);
                var x = rig.Device.DoXReport(new XReportTask(), rig.Cashier, rig.View);
                var z = rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View);

                Assert.Equal(before.CashSum + 10m, x.CashSum);
                Assert.Contains("X REPORT", rig.Tape);
                Assert.Contains("Z REPORT #", rig.Tape);
                Assert.Equal(0m, z.CashSum);
                Assert.Equal(x.Session + 1, z.Session);
                Assert.Empty(rig.View.Popups);
            }
        }

        [Fact]
        public void ZReportIsWarnedAndBlockedByTheCounterSettings()
        {
            using (var rig = new Rig())
            {
                rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View);
                // The current Z number is read from the log, and made is the number the next Z
                // report will get. With the block at made + 11, the next two reports leave 11 and
                // then 10, each with a warning popup. Lowering the block to made + 2 leaves 0 for
                // the third, which is refused.
                var made = int.Parse(System.Text.RegularExpressions.Regex.Match(rig.LogText, @"Z-report number: (\d+)").Groups[1].Value) + 1;
                rig.Device.Setup(Rig.Settings(("WarningZReportValue", made), ("BlockZReportValue", made + 11)));
                rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View);
                rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View);
                rig.Device.Setup(Rig.Settings(("WarningZReportValue", made), ("BlockZReportValue", made + 2)));

                Assert.Equal("The fiscal memory is full: Z reports left: 0",
                    Assert.Throws<DeviceException>(() => rig.Device.DoZReport(null, new ZReportTask(), rig.Cashier, rig.View)).Message);
                Assert.Equal(new[] { "Z-reports: 11 Z reports are left in the fiscal memory", "Z-reports: Only 10 Z reports are left in the fiscal memory" },
                    rig.View.Popups);
            }
        }

        [Fact]
        public void PayInPayOutSessionDrawerAndRegisterData()
        {
            using (var rig = new Rig())
            {
                // The pay-in and pay-out each add one document after the session opening, hence
                // +2. Cash moves by 100.00 - 30.50 = 69.50 while income is untouched, and paying
                // out one more than the drawer holds is refused.
                var opened = rig.Device.DoOpenSession(new OpenSessionTask(), rig.Cashier, rig.View);
                rig.Device.DoPayIn(new PayInTask { Sum = 100m }, rig.Cashier, rig.View);
                var result = rig.Device.DoPayOut(new PayOutTask { Sum = 30.5m }, rig.Cashier, rig.View);
                rig.Device.OpenDrawer(rig.Cashier, rig.View);

                Assert.Equal("IX00012345", result.SerialNumber);
                Assert.Equal(opened.DocumentNumber + 2, result.DocumentNumber);
                Assert.Equal(opened.Session, result.Session);
                Assert.Equal(opened.CashSum + 69.5m, result.CashSum);
                Assert.Equal(opened.TotalIncomeSum, result.TotalIncomeSum);
                Assert.Contains("PAY OUT 30.50", rig.Tape);
                Assert.Contains("[cash drawer opened]", rig.Tape);
                Assert.Equal("Not enough cash in the drawer",
                    Assert.Throws<DeviceException>(() => rig.Device.DoPayOut(new PayOutTask { Sum = result.CashSum.Value + 1m }, rig.Cashier, rig.View)).Message);
            }
        }

        [Fact]
        public void PrintTextPrintsLinesBarcodeAndQrCodeAndDropsTheTrailingPageCut()
        {
            using (var rig = new Rig())
            {
                // Font elements f0, f1 and f2 print as plain lines, and barcode and qrcode as
                // tagged lines, the large QR size appearing as 6. The trailing pagecut is dropped
                // without logging that it is unsupported.
                var document = new XElement("doc", new XElement("f0", "Line zero"), new XElement("f1", "Line one"), new XElement("f2", "Line two"),
                    new XElement("barcode", "123456"), new XElement("qrcode", new XAttribute("size", "large"), "https://example.org"),
                    new XElement("pagecut"));

                rig.Device.PrintText(new PrintTextTask { Document = document }, rig.Cashier);

                Assert.Matches(@"NON-FISCAL #\d+ ----\nLine zero\nLine one\nLine two\n\[barcode type 1\] 123456\n\[QR code size 6\] https://example.org\n---- END", rig.Tape);
                Assert.DoesNotContain("pagecut not supported", rig.LogText);
            }
        }
    }
}
