/*
 * Binds at run time to the native fiscal-unit library and exposes its exports as ordinary .NET
 * methods that return the library's integer result codes. Init must run first: it loads the
 * module, turns each named export into a typed delegate, stores the driver encoding and sets the
 * inited flag, and FreeLibrary clears that flag again. Most public methods pass their call through
 * ExecWithCheck, which checks the flag, logs the call with its arguments, invokes the delegate and
 * logs the returned code. Strings are converted to null-terminated byte arrays in the driver
 * encoding, decimals are cast to double, and the GetFiscalInfo methods unpack a zero-padded reply
 * buffer into a list of byte arrays.
 */
using Brarovo.Front.Api.GarmeZa.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.GarmeZa.Protocol
{
    /// <summary>
    /// One instance owns at most one loaded module handle, and its delegate fields are valid only
    /// between a successful Init and FreeLibrary.
    /// </summary>
    public sealed class FiscalUnit
    {
        /// <summary>
        /// Начать открытие документа Чек
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BeginFiscalReceiptFunc();

        /// <summary>
        /// Начать открытие документа Нефискальный чек
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BeginNonFiscalReceiptFunc();

        /// <summary>
        /// Начать открытие документа Нефискальный чек специально для IIKO - не тегировать фонт
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BeginNonFiscalReceiptIikoFunc();

        /// <summary>
        /// Добавить изменение цены позиции
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DiscountAdditionForItemFunc(int discountType, double discountAmount);

        /// <summary>
        /// Закрыть документ Чек и разрешить печать XML
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EndFiscalReceiptCurrExFunc(double summCash, double summCredit1, double summCredit2, double summCredi3, double summCredi4,
            double summCredit5, double summCredit6, double summCredit7, double summCredit8, double summCur1, double summCur2, double summCur3);

        /// <summary>
        /// Закрыть фискальный чек без печати XML данных
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EndNonFiscalDocNoPrintFunc();

        /// <summary>
        /// Закрыть документ Нефискальный чек
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EndNonFiscalReceiptFunc();

        /// <summary>
        /// Закрыть документ Почтовую квитанцию
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EndPreReceiptFunc();

        /// <summary>
        /// Получить численное значение
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetFiscalInfoExFunc(int infoType, byte[] data, int len);

        /// <summary>
        /// Получить строковые данные
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetFiscalInfoFunc(int infoType, byte[] data);

        /// <summary>
        /// Сделать возврат
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GoodsReturnCurrExFunc(double summCash, double summCredit1, double summCredit2, double summCredit3, double summCredit4,
            double summCredit5, double summCredit6, double summCredit7, double summCredit8, double summCur1, double summCur2, double summCur3);

        /// <summary>
        /// Внесение с оплатой в валюте
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MoneyInCurrFunc(int paymentId, double sum);

        /// <summary>
        /// Выплата с оплатой в валюте
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MoneyOutCurrFunc(int paymentId, double sum);

        /// <summary>
        /// Открыть денежный ящик
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OpenCashDrawerFunc();

        /// <summary>
        /// Печать штрих-кода на ТГ2480
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintBarCodeTg2480Func(int barType, int barHri, int barHeight, int barWidth, byte[] barCode);

        /// <summary>
        /// Добавить комментарий в Фискальном чеке
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintCommentLineFunc(byte[] line, int attribute);

        /// <summary>
        /// Внесение денег в ящик
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintDepositReceiveFunc(byte[] name, double quantity, double price);

        /// <summary>
        /// Выплата денег из ящика
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintDepositRefundFunc(byte[] name, double quantity, double price);

        /// <summary>
        /// Добавить сторный в чек
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintItemNewVoidFunc(int position, int positionVoid);

        /// <summary>
        /// Добавить строку в нефискальном документе
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintNonFiscalLineFunc(byte[] line, int attribute);

        /// <summary>
        /// Добавить строку в нефискальном документе специально для IIKO - без тегирования
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintNonFiscalLineIikoFunc(byte[] line, int attr);

        /// <summary>
        /// Печать QR-кода
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintQRCodeFunc(int qrSize, int qrAlignment, byte[] qrData);

        /// <summary>
        /// Добавить товар в фискальном документе
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintRecNewItemFunc(int position, byte[] description, double quantity, double unitPrice, int taxId, byte[] unit,
            int depart, int discountType, double discountAmount, byte[] discountComment, byte[] itemCode);

        /// <summary>
        /// Печать X-отчета
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintXReportFunc();

        /// <summary>
        /// Печать Z-отчета
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PrintZReportFunc();

        /// <summary>
        /// Сброс фискализации
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ResetFiscalFunc();

        /// <summary>
        /// Отправить XML-событие
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SendOrderEventFunc(byte[] xmlOrderEvent);

        /// <summary>
        /// Строка клише
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetClerkFunc(int attr1, byte[] line1, int type, bool print, bool login);

        /// <summary>
        /// Win32 loader functions from kernel32. Exports are resolved one by one at Init time
        /// instead of through a DllImport per function, so a missing export is reported as a load
        /// failure rather than at its first call.
        /// </summary>
        private static class UnsafeNativeMethods
        {
            /// <summary>
            /// Загрузить библиотеку
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            internal static extern IntPtr LoadLibrary(string lpFileName);

            /// <summary>
            /// Выгрузить библиотеку
            /// </summary>
            [DllImport("kernel32", SetLastError = true)]
            internal static extern bool FreeLibrary(IntPtr hModule);

            /// <summary>
            /// Получить ссылку на метод
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        }

        /// <summary>
        /// Passed to LoadLibrary as a bare file name, so Windows' normal DLL search order decides
        /// which file is loaded. The same name also appears literally in the error log text inside
        /// Init.
        /// </summary>
        private const string LibName = "FiscalUnit.dll";

        /// <summary>
        /// Starts as windows-1257 from Constants and is replaced by whatever encoding a successful
        /// Init receives. It encodes every string argument except the XML passed to SendOrderEvent.
        /// </summary>
        private Encoding encoding = Encoding.GetEncoding(Constants.DefaultEncodingName);

        /// <summary>
        /// Each delegate field below is null until Init assigns it from the export of the same
        /// name, which is why calls are guarded by CheckInited.
        /// </summary>
        private ResetFiscalFunc resetFiscal;
        private GetFiscalInfoFunc getFiscalInfo;
        private GetFiscalInfoExFunc getFiscalInfoEx;
        private MoneyInCurrFunc moneyInCurr;
        private MoneyOutCurrFunc moneyOutCurr;
        private OpenCashDrawerFunc openCashDrawer;
        private PrintZReportFunc printZReport;
        private PrintXReportFunc printXReport;
        private BeginNonFiscalReceiptFunc beginNonFiscalReceipt;
        private PrintDepositReceiveFunc printDepositReceive;
        private PrintDepositRefundFunc printDepositRefund;
        private PrintNonFiscalLineFunc printNonFiscalLine;
        private EndNonFiscalReceiptFunc endNonFiscalReceipt;
        private EndNonFiscalDocNoPrintFunc endNonFiscalDocNoPrint;
        private EndPreReceiptFunc endPreReceipt;
        private BeginFiscalReceiptFunc beginFiscalReceipt;
        private PrintRecNewItemFunc printRecNewItem;
        private DiscountAdditionForItemFunc discountAdditionForItem;
        private PrintItemNewVoidFunc printItemNewVoid;
        private PrintCommentLineFunc printCommentLine;
        private SetClerkFunc setClerk;
        private SendOrderEventFunc sendOrderEvent;
        private PrintQRCodeFunc printQRCode;
        private PrintBarCodeTg2480Func printBarCodeTg2480;
        private GoodsReturnCurrExFunc goodsReturnCurrEx;
        private EndFiscalReceiptCurrExFunc endFiscalReceiptCurrEx;
        private BeginNonFiscalReceiptIikoFunc beginNonFiscalReceiptIiko;
        private PrintNonFiscalLineIikoFunc printNonFiscalLineIiko;

        /// <summary>
        /// Module handle returned by LoadLibrary; it is released in FreeLibrary, or in Init when
        /// resolving an export fails.
        /// </summary>
        private IntPtr dllHandle;
        /// <summary>
        /// Set to true only after every export has been resolved and the encoding stored, so a
        /// half-finished Init never counts as initialised.
        /// </summary>
        private bool inited;

        /// <summary>
        /// Throws InvalidOperationException so a call made before Init, or after FreeLibrary, fails
        /// with a clear message instead of invoking a null delegate.
        /// </summary>
        private void CheckInited()
        {
            if (!inited)
                throw new InvalidOperationException("Library not loaded");
        }

        /// <summary>
        /// Eight spaces put in front of every log line this class writes.
        /// </summary>
        private static string LogPrefix = "        ";

        /// <summary>
        /// Writes "prefix + callerName(args)". CallerMemberName fills callerName with the calling
        /// member's name unless the caller passes a value explicitly.
        /// </summary>
        private void LogMethodStart(string args = "", [CallerMemberName] string callerName = "")
        {
            PluginContext.Log.Info(LogPrefix + callerName + "(" + args + ")");
        }

        /// <summary>
        /// Logs the result code, adding the output values only when they are non-empty. For
        /// example, result 0 from PrintXReport gives "        PrintXReport: 0".
        /// </summary>
        private void LogMethodEnd(int result, string outputArgValues = "", [CallerMemberName] string callerName = "")
        {
            if (string.IsNullOrEmpty(outputArgValues))
            {
                PluginContext.Log.Info($"{LogPrefix}{callerName}: {result}");
            }
            else
            {
                PluginContext.Log.Info($"{LogPrefix}{callerName}: {result}, output values: {outputArgValues}");
            }
        }        

        /// <summary>
        /// Сброс фискализации
        /// </summary>
        public int ResetFiscal()
        {
            // The native return code is passed back unchanged; this class doesn't interpret it.
            return ExecWithCheck(() => resetFiscal());
        }

        /// <summary>
        /// Raw overload with the init check but without logging; the public overload adds the
        /// buffer handling and the logging.
        /// </summary>
        private int GetFiscalInfo(int infoType, byte[] data)
        {
            CheckInited();
            return getFiscalInfo(infoType, data);
        }

        /// <summary>
        /// Получить строковое значение
        /// </summary>
        public int GetFiscalInfo(int infoType, out IList<byte[]> values)
        {
            // Reads information of the requested type into a fixed 1024-byte buffer and splits the
            // reply into separate values.
            LogMethodStart($"infoType={infoType}");

            // The buffer is zero-filled on allocation, so any bytes the library doesn't write stay
            // zero, and the trailing-zero count below depends on that.
            var data = new byte[1024];
            int result = GetFiscalInfo(infoType, data);

            // On a nonzero code the caller still gets a non-null empty list, so it can iterate
            // without checking for null.
            if (result != 0)
            {
                values = new List<byte[]>();
                LogMethodEnd(result);
                return result;
            }

            // Length up to and including the last nonzero byte. For example, a reply of 'A', 28,
            // 'B' followed by 1021 zeros gives 1024 - 1021 = 3. An all-zero buffer gives 0.
            int count = data.Length - data.Reverse().TakeWhile(item => item == 0).Count();
            // Only the first count bytes are handed to SplitBy, with 28 as the separator value.
            values = data.SplitBy(count, 28);
            LogMethodEnd(result, $"count={values.Count})");
            return result;
        }

        /// <summary>
        /// Получить численное значение
        /// </summary>
        public int GetFiscalInfoEx(int infoType, int maxLen, out IList<byte[]> values)
        {
            // Same unpacking as GetFiscalInfo, but the caller chooses the buffer size.
            LogMethodStart($"infoType={infoType}, maxLen={maxLen}");

            // One byte larger than the length reported to the library. For example, maxLen 512
            // allocates 513 bytes, so the last byte lies outside the range the library was told it
            // may use.
            var data = new byte[maxLen + 1];
            // The delegate is called directly rather than through the private helper used by
            // GetFiscalInfo.
            int result = getFiscalInfoEx(infoType, data, maxLen);

            if (result != 0)
            {
                values = new List<byte[]>();
                LogMethodEnd(result);
                return result;
            }

            // Trims the zero padding the same way as GetFiscalInfo before splitting on byte value
            // 28.
            int count = data.Length - data.Reverse().TakeWhile(item => item == 0).Count();
            values = data.SplitBy(count, 28);

            LogMethodEnd(result,$"count={values.Count}");
            return result;
        }

        /// <summary>
        /// Получить численное значение
        /// </summary>
        public int GetFiscalInfoEx(int infoType, out IList<byte[]> values)
        {
            // Convenience overload with a 512-byte limit.
            return GetFiscalInfoEx(infoType, 512, out values);
        }

        /// <summary>
        /// Внесение с оплатой в валюте
        /// </summary>
        public int MoneyInCurr(int paymentId, decimal sum)
        {
            // The decimal-to-double cast gives the nearest double, which is what the native
            // signature takes; the log shows the original decimal.
            return ExecWithCheck(() => moneyInCurr(paymentId, (double)sum), $"paymentId={paymentId}, sum={sum}");
        }

        /// <summary>
        /// Выплата с оплатой в валюте
        /// </summary>
        public int MoneyOutCurr(int paymentId, decimal sum)
        {
            // Same conversion and logging as MoneyInCurr.
            return ExecWithCheck(() => moneyOutCurr(paymentId, (double)sum), $"paymentId={paymentId}, sum={sum}");
        }

        /// <summary>
        /// Открыть денежный ящик
        /// </summary>
        public void OpenCashDrawer()
        {
            // The result code is discarded here, so callers cannot see a failure code from opening
            // the drawer.
            ExecWithCheck(() => openCashDrawer());
        }

        /// <summary>
        /// Печать Z-отчета
        /// </summary>
        public int PrintZReport()
        {
            // Returns the native code unchanged.
            return ExecWithCheck(() => printZReport());
        }

        /// <summary>
        /// Печать X-отчета
        /// </summary>
        public int PrintXReport()
        {
            // Returns the native code unchanged.
            return ExecWithCheck(() => printXReport());
        }

        /// <summary>
        /// Начать открытие документа Нефискальный чек
        /// </summary>
        public int BeginNonFiscalReceipt()
        {
            // Opens a non-fiscal document. Lines are then added with PrintNonFiscalLine and the
            // document is closed with one of the End methods.
            return ExecWithCheck(() => beginNonFiscalReceipt());
        }

        /// <summary>
        /// Внесение денег в ящик
        /// </summary>
        public int PrintDepositReceive(string name, decimal quantity, decimal price)
        {
            // The name is encoded with the current driver encoding and null-terminated before the
            // call.
            return ExecWithCheck(() => printDepositReceive(name.ToNullTerminatedByteArray(encoding), (double)quantity, (double)price),
                $"name={name}, quantity={quantity}, price={price}");
        }

        /// <summary>
        /// Выплата денег из ящика
        /// </summary>
        public int PrintDepositRefund(string name, decimal quantity, decimal price)
        {
            // Unlike PrintDepositReceive, no arguments are passed to ExecWithCheck, so the log
            // shows only the method name and the result.
            return ExecWithCheck(() => printDepositRefund(name.ToNullTerminatedByteArray(encoding), (double)quantity, (double)price));
        }

        /// <summary>
        /// Добавить строку в нефискальном документе
        /// </summary>
        public int PrintNonFiscalLine(string line, int attribute)
        {
            // The attribute goes to the library unchanged. Constants defines font attribute values
            // 64, 80 and 96 for receipt-tape printing.
            return ExecWithCheck(() => printNonFiscalLine(line.ToNullTerminatedByteArray(encoding), attribute), $"line={line}, attribute={attribute}");
        }

        /// <summary>
        /// Закрыть документ Нефискальный чек
        /// </summary>
        public int EndNonFiscalReceipt()
        {
            // Returns the native code unchanged.
            return ExecWithCheck(() => endNonFiscalReceipt());
        }

        /// <summary>
        /// Закрыть фискальный чек без печати XML данных
        /// </summary>
        public int EndNonFiscalDocNoPrint()
        {
            // Returns the native code unchanged.
            return ExecWithCheck(() => endNonFiscalDocNoPrint());
        }

        /// <summary>
        /// Закрыть документ Почтовую квитанцию
        /// </summary>
        public int EndPreReceipt()
        {
            // Returns the native code unchanged.
            return ExecWithCheck(() => endPreReceipt());
        }

        /// <summary>
        /// Начать открытие документа Чек
        /// </summary>
        public int BeginFiscalReceipt()
        {
            // Opens a fiscal document. Items, discounts, voids and comments are added with the
            // methods below, and the document is closed with EndFiscalReceiptCurrEx or
            // GoodsReturnCurrEx.
            return ExecWithCheck(() => beginFiscalReceipt());
        }

        /// <summary>
        /// Добавить товар в фискальном документе
        /// </summary>
        public int PrintRecNewItem(int position, string description, decimal quantity, decimal unitPrice, int taxId, string unit,
            int depart, int discountType, decimal discountAmount, string discountComment, string itemCode)
        {
            // Four string arguments are encoded separately with the driver encoding and three
            // decimals are cast to double. The argument order must match the PrintRecNewItemFunc
            // signature exactly, because marshalling is positional.
            return ExecWithCheck(() => printRecNewItem(position, description.ToNullTerminatedByteArray(encoding), (double)quantity,
                (double)unitPrice, taxId, unit.ToNullTerminatedByteArray(encoding), depart, discountType,
                (double)discountAmount, discountComment.ToNullTerminatedByteArray(encoding), itemCode.ToNullTerminatedByteArray(encoding)),
                $"position={position}, description={description}, quantity={quantity}, " +
                $"unitPrice={unitPrice}, taxId={taxId}, unit={unit}, depart={depart}, discountType={discountType}, " +
                $"discountAmount={discountAmount}, discountComment={discountComment}, itemCode={itemCode}");
        }

        /// <summary>
        /// Добавить изменение цены позиции
        /// </summary>
        public int DiscountAdditionForItem(int discountType, decimal discountAmount)
        {
            // Passes the discount type and amount straight to the native call, with the amount
            // cast to double.
            return ExecWithCheck(() => discountAdditionForItem(discountType, (double)discountAmount),
                $"discountType={discountType}, discountAmount={discountAmount}");
        }

        /// <summary>
        /// Добавить сторный в чек
        /// </summary>
        public int PrintItemNewVoid(int position, int positionVoid)
        {
            // Both positions are passed through unchanged as ints.
            return ExecWithCheck(() => printItemNewVoid(position, positionVoid), $"position={position}, positionVoid={positionVoid}");
        }

        /// <summary>
        /// Добавить комментарий в Фискальном чеке
        /// </summary>
        public int PrintCommentLine(string line, int attribute)
        {
            // Same encoding and attribute handling as PrintNonFiscalLine, but it calls the export
            // for comments inside a fiscal document.
            return ExecWithCheck(() => printCommentLine(line.ToNullTerminatedByteArray(encoding), attribute), $"line={line}, attribute={attribute}");
        }

        /// <summary>
        /// Строка клише
        /// </summary>
        public int SetClerk(int attr1, string line1, int type, bool print, bool login)
        {
            // The two bools are marshalled with the delegate's default bool marshalling.
            return ExecWithCheck(() => setClerk(attr1, line1.ToNullTerminatedByteArray(encoding), type, print, login),
                $"attr1={attr1}, line1={line1}, type={type}, print={print}, login={login})");
        }
       
        /// <summary>
        /// Отправить XML-событие
        /// </summary>
        public int SendOrderEvent(string xmlEvent)
        {
            // The XML is always encoded as UTF-8, whatever driver encoding Init received. The log
            // puts the XML on its own line after "xml=".
            return ExecWithCheck(() => sendOrderEvent(xmlEvent.ToNullTerminatedByteArray(Encoding.UTF8)), "xml=" + Environment.NewLine + xmlEvent);
        }

        /// <summary>
        /// Печать QR-кода
        /// </summary>
        public int PrintQRCode(int qrSize, int qrAlignment, string qrData)
        {
            // The data string is encoded with the driver encoding. Constants gives sizes 1 to 8
            // and alignment value 1 for centred.
            return ExecWithCheck(() => printQRCode(qrSize, qrAlignment, qrData.ToNullTerminatedByteArray(encoding)), $"qrSize={qrSize}, qrAlignment={qrAlignment}, qrData={qrData}");
        }

        /// <summary>
        /// Печать штрих-кода на ТГ2480
        /// </summary>
        public int PrintBarCodeTg2480(int barType, int barHri, int barHeight, int barWidth, string barCode)
        {
            // Constants provides the defaults used for these parameters: type 1, HRI 1, height 100
            // and bar width 1.
            return ExecWithCheck(() => printBarCodeTg2480(barType, barHri, barHeight, barWidth, barCode.ToNullTerminatedByteArray(encoding)),
                $"barType={barType}, barHri={barHri}, barHeight={barHeight}, barWidth={barWidth}, barCode={barCode}");
        }

        /// <summary>
        /// Сделать возврат
        /// </summary>
        public int GoodsReturnCurrEx(decimal summCash, decimal summCredit1, decimal summCredit2, decimal summCredit3, decimal summCredit4,
            decimal summCredit5, decimal summCredit6, decimal summCredit7, decimal summCredit8, decimal summCur1, decimal summCur2, decimal summCur3)
        {
            // The twelve amounts are cast to double and passed in a fixed order: cash, eight
            // credit slots, then three currency slots. Swapping any two changes which payment type
            // the library books.
            return ExecWithCheck(() => goodsReturnCurrEx((double)summCash, (double)summCredit1, (double)summCredit2, (double)summCredit3, (double)summCredit4,
                (double)summCredit5, (double)summCredit6, (double)summCredit7, (double)summCredit8, (double)summCur1, (double)summCur2, (double)summCur3),
                $"summCash={summCash}, summCredit1={summCredit1}, summCredit2={summCredit2}, " +
                $"summCredit3={summCredit3}, summCredit4={summCredit4}, summCredit5={summCredit5}, " +
                $"summCredit6={summCredit6}, summCredit7={summCredit7}, summCredit8={summCredit8}, " +
                $"summCur1={summCur1}, summCur2={summCur2}, summCur3={summCur3}");
        }

        /// <summary>
        /// Закрыть документ Чек и разрешить печать XML
        /// </summary>
        public int EndFiscalReceiptCurrEx(decimal summCash, decimal summCredit1, decimal summCredit2, decimal summCredit3, decimal summCredit4,
            decimal summCredit5, decimal summCredit6, decimal summCredit7, decimal summCredit8, decimal summCur1, decimal summCur2, decimal summCur3)
        {
            // Same twelve-amount layout as GoodsReturnCurrEx, passed to the export that closes the
            // fiscal document.
            return ExecWithCheck(() => endFiscalReceiptCurrEx((double)summCash, (double)summCredit1, (double)summCredit2, (double)summCredit3, (double)summCredit4,
                (double)summCredit5, (double)summCredit6, (double)summCredit7, (double)summCredit8, (double)summCur1, (double)summCur2, (double)summCur3),
                $"summCash={summCash}, summCredit1={summCredit1}, summCredit2={summCredit2}, " +
                $"summCredit3={summCredit3}, summCredit4={summCredit4}, summCredit5={summCredit5}, " +
                $"summCredit6={summCredit6}, summCredit7={summCredit7}, summCredit8={summCredit8}, " +
                $"summCur1={summCur1}, summCur2={summCur2}, summCur3={summCur3}");
        }

        /// <summary>
        /// Начать открытие документа Нефискальный чек специально для IIKO - не тегировать фонт
        /// </summary>
        public int BeginNonFiscalReceiptIiko()
        {
            // Resolved from the export "BeginNonFiscalReceiptIIKO", which is written in a
            // different case from this method's name.
            return ExecWithCheck(() => beginNonFiscalReceiptIiko());
        }

        /// <summary>
        /// Добавить строку в нефискальном документе специально для IIKO - без тегирования
        /// </summary>
        public int PrintNonFiscalLineIiko(string line, int attr)
        {
            // Encodes the line with the driver encoding, like PrintNonFiscalLine, but calls the
            // export "PrintNonFiscalLineIIKO".
            return ExecWithCheck(() => printNonFiscalLineIiko(line.ToNullTerminatedByteArray(encoding), attr), $"line={line}, attr={attr}");
        }

        /// <summary>
        /// Resolves one export by its exact name and wraps it as a delegate of type T.
        /// GetProcAddress returns zero when the name is not found, and that becomes an
        /// InvalidOperationException, which Init catches.
        /// </summary>
        private T LoadProc<T>(string name)
        {
            var procAddress = UnsafeNativeMethods.GetProcAddress(dllHandle, name);
            if (procAddress == IntPtr.Zero)
                throw new InvalidOperationException("Failed to load method " + name);

            // GetDelegateForFunctionPointer returns a plain Delegate, so it is cast through object
            // because T has no delegate constraint.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(T));
        }

        /// <summary>
        /// Common wrapper for the public calls. CheckInited runs before any logging, so a call made
        /// before Init throws without writing a log line. If the native call throws, the end line
        /// is not logged.
        /// </summary>
        private int ExecWithCheck(Func<int> method, string args = "", [CallerMemberName] string callerName = "")
        {
            CheckInited();
            // callerName is passed as the first argument and an explicit empty string fills
            // LogMethodStart's own caller slot. For PrintXReport the logged text is therefore "
            // (PrintXReport())".
            LogMethodStart(callerName + "(" + args + ")", string.Empty);
            int result = method();
            // callerName is passed on explicitly, otherwise CallerMemberName would log
            // ExecWithCheck as the method name.
            LogMethodEnd(result, string.Empty, callerName);
            return result;
        }

        /// <summary>
        /// Loads the library and resolves all exports. A second call while already initialised
        /// returns right after the first log line, so it neither reloads the library nor changes
        /// the encoding.
        /// </summary>
        public void Init(Encoding driverEncoding)
        {
            PluginContext.Log.Info("Init (Encoding=" + driverEncoding?.EncodingName);

            if (inited) { return; }
            // The returned handle isn't checked here. A module that could not be loaded shows up
            // as a failure in the LoadProc calls that follow.
            dllHandle = UnsafeNativeMethods.LoadLibrary(LibName);

            try
            {
                // Exports are resolved in this order, and the first one that is missing aborts the
                // whole block.
                resetFiscal = LoadProc<ResetFiscalFunc>("ResetFiscal");
                getFiscalInfo = LoadProc<GetFiscalInfoFunc>("GetFiscalInfo");
                getFiscalInfoEx = LoadProc<GetFiscalInfoExFunc>("GetFiscalInfoEx");
                moneyInCurr = LoadProc<MoneyInCurrFunc>("MoneyInCurr");
                moneyOutCurr = LoadProc<MoneyOutCurrFunc>("MoneyOutCurr");
                openCashDrawer = LoadProc<OpenCashDrawerFunc>("OpenCashDrawer");
                printZReport = LoadProc<PrintZReportFunc>("PrintZReport");
                printXReport = LoadProc<PrintXReportFunc>("PrintXReport");
                beginNonFiscalReceipt = LoadProc<BeginNonFiscalReceiptFunc>("BeginNonFiscalReceipt");
                printDepositReceive = LoadProc<PrintDepositReceiveFunc>("PrintDepositReceive");
                printDepositRefund = LoadProc<PrintDepositRefundFunc>("PrintDepositRefund");
                printNonFiscalLine = LoadProc<PrintNonFiscalLineFunc>("PrintNonFiscalLine");
                endNonFiscalReceipt = LoadProc<EndNonFiscalReceiptFunc>("EndNonFiscalReceipt");
                endNonFiscalDocNoPrint = LoadProc<EndNonFiscalDocNoPrintFunc>("EndNonFiscalDocNoPrint");
                endPreReceipt = LoadProc<EndPreReceiptFunc>("EndPreReceipt");
                beginFiscalReceipt = LoadProc<BeginFiscalReceiptFunc>("BeginFiscalReceipt");
                printRecNewItem = LoadProc<PrintRecNewItemFunc>("PrintRecNewItem");
                discountAdditionForItem = LoadProc<DiscountAdditionForItemFunc>("DiscountAdditionForItem");
                printItemNewVoid = LoadProc<PrintItemNewVoidFunc>("PrintItemNewVoid");
                printCommentLine = LoadProc<PrintCommentLineFunc>("PrintCommentLine");
                setClerk = LoadProc<SetClerkFunc>("SetClerk");
                sendOrderEvent = LoadProc<SendOrderEventFunc>("SendOrderEvent");
                printQRCode = LoadProc<PrintQRCodeFunc>("PrintQRCode");
                // The export name ends in "TG2480" in upper case, while the delegate uses
                // "Tg2480". Export lookup is by exact name, so this string must match the library
                // and not the C# naming.
                printBarCodeTg2480 = LoadProc<PrintBarCodeTg2480Func>("PrintBarCodeTG2480");
                goodsReturnCurrEx = LoadProc<GoodsReturnCurrExFunc>("GoodsReturnCurrEx");
                endFiscalReceiptCurrEx = LoadProc<EndFiscalReceiptCurrExFunc>("EndFiscalReceiptCurrEx");
                beginNonFiscalReceiptIiko = LoadProc<BeginNonFiscalReceiptIikoFunc>("BeginNonFiscalReceiptIIKO");
                printNonFiscalLineIiko = LoadProc<PrintNonFiscalLineIikoFunc>("PrintNonFiscalLineIIKO");
            }
            catch (Exception e)
            {
                // Only the message of the original exception is logged. Callers receive a
                // DeviceException carrying the localised resource text.
                PluginContext.Log.Error("Failed to load library FiscalUnit.dll: " + e.Message);
                // Releases the module so a failed Init doesn't keep it loaded. encoding and inited
                // are left untouched, so Init can be tried again.
                UnsafeNativeMethods.FreeLibrary(dllHandle);
                throw new DeviceException(IxrinixResources.ErrorLoadFiscalUnitLibrary);
            }

            // Assigned only after every export has resolved, so a failed Init keeps the previous
            // encoding.
            encoding = driverEncoding;
            // Set last so that CheckInited passes only once both the delegates and the encoding
            // are in place.
            inited = true;

            PluginContext.Log.Info("Init completed");
        }

        /// <summary>
        /// Unloads the module only if Init succeeded, then clears the flag in every case. Later
        /// calls through ExecWithCheck or GetFiscalInfo throw until Init runs again.
        /// </summary>
        public void FreeLibrary()
        {
            if (inited)
            {
                PluginContext.Log.Info("FreeLibrary");
                UnsafeNativeMethods.FreeLibrary(dllHandle);
                PluginContext.Log.Info("FreeLibrary completed");
            }
            inited = false;
        }

    }
}
