/*
 * Order helpers that detect changes made on another terminal and format an order's tables into one
 * display string.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  internal static class OrderExtensions
  {
    /// <summary>
    /// Host terminal id, fetched from PluginContext on first use and then cached in this static
    /// field, so the plugin context must be ready before the first call.
    /// </summary>
    private static Guid? hostTerminalId;
    private static Guid HostTerminalId => hostTerminalId ?? (Guid)(hostTerminalId = PluginContext.Operations.GetHostTerminal().Id);

    public static bool LastChangedByOtherTerminal(this IOrder order)
    {
      if (order == null) throw new ArgumentNullException(nameof(order));
      return order.LastChangedTerminalId != HostTerminalId;
    }

    /// <summary>
    /// Tables without a section come first, then each section in name order as "Section: numbers",
    /// with groups joined by "; ". Example: tables 3 and 1 without a section plus table 5 in Hall
    /// give "1, 3; Hall: 5". An order with no tables gives an empty string.
    /// </summary>
    public static string GetTableNumber(this IOrder order)
    {
      if (order.Tables == null || !order.Tables.Any())
        return string.Empty;
      var presentTables = order.Tables
        .Select(item => new { sectionName = item.RestaurantSection?.Name ?? string.Empty, tableNumber = item.Number })
        .GroupBy(tableInfo => tableInfo.sectionName)
        .ToDictionary(
          item => item.Key,
          item => string.Join(", ", item.Select(x => x.tableNumber).OrderBy(number => number)));

      var result = new System.Text.StringBuilder();
      if (presentTables.TryGetValue(string.Empty, out var value))
      {
        result.Append(value);
      }

      foreach (var table in presentTables
        .Where(item => !string.IsNullOrEmpty(item.Key))
        .OrderBy(item => item.Key))
      {
        if (result.Length > 0)
          result.Append("; ");

        result.Append(table.Key + ": " + table.Value);
      }

      return result.ToString();
    }
  }
}
