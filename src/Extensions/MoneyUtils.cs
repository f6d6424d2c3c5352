/*
 * Rounds money to cents with midpoints away from zero: 2.345 becomes 2.35.
 */
using System;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  internal static class MoneyUtils
  {
    public static decimal MoneyRound(this decimal sum) => Math.Round(sum, 2, MidpointRounding.AwayFromZero);
  }
}
