using Brarovo.Front.Api.GarmeZa.Dto;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  public static class DtoExtensions
  {
    public static bool IsDeletedOrMoved(this OrderStateItemDto source)
    {
      return source.IsDeletedBeforePrint || source.IsDeletedAfterPrint || source.IsMovedToAnotherOrder;
    }
  }
}
