/*
 * Finds a DeviceException either as the exception itself or as the first one directly inside an
 * AggregateException. Nested aggregates are not searched, and null means none was found.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  internal static class ExceptionExtensions
  {
    public static DeviceException GetInnerDeviceException(this Exception e)
    {
      switch (e)
      {
        case DeviceException de:
          return de;
        case AggregateException ae:
          return ae.InnerExceptions.OfType<DeviceException>().FirstOrDefault();
        default:
          return null;
      }
    }
  }
}
