/*
 * Names the six kinds of event a SendEventDto can carry in EventType.
 */
namespace Brarovo.Front.Api.GarmeZa.Dto
{
  public enum SendEventType
  {
    Open,
    ItemsAdd,
    ItemsDelete,
    InfoEdit,
    Delete,
    AnnulPrintedCheque
  }
}
