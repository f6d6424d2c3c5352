namespace Brarovo.Front.Api.GarmeZa.Protocol
{
    /// <summary>
    /// Тип скидки на позицію в драйвері
    /// </summary>
    public enum DiscountType
    {
        DiscountTypeNo = 0,
        SumDiscount = 1
    }
}
