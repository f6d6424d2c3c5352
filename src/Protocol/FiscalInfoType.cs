/*
 * Each member carries an explicit code because the numbering jumps from 6 to 11, so a new member
 * needs its own stated value.
 */
namespace Brarovo.Front.Api.GarmeZa.Protocol
{
    /// <summary>
    /// Номери параметрів GetFiscalInfo/GetFiscalInfoEx
    /// </summary>
    public enum FiscalInfoType
    {
        SerialNumber = 1,
        PrinterStatus = 2,
        FiscalMemoryStatus = 3,
        DocumentNumber = 4,
        SessionNumber = 5,
        CashSum = 6,
        SalesSum = 11,
        RefundsSum = 12,
        DepisitIncomeSum = 13,
        DepisitOutcomeSum = 14
    }
}
