// Stand-in for the host's API Brarovo.Front.Api: the data types the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Localization
{
    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IHostTerminal
    {
        Guid Id { get; }
    }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface ITerminalsGroup
    {
        IReadOnlyDictionary<Guid, int> FiscalSectionMap { get; }
    }

    public interface IRestaurantSection
    {
        string Name { get; }
        ITerminalsGroup TerminalsGroup { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface ICookingPlaceType
    {
        Guid Id { get; }
    }

    public interface ITaxCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        string MeasuringUnitName { get; }
        ICookingPlaceType CookingPlaceType { get; }
        ITaxCategory TaxCategory { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface ICafeSession
    {
    }

    public interface IOrderCookingItem
    {
    }

    public interface ITable
    {
        int Number { get; }
        IRestaurantSection RestaurantSection { get; }
    }

    public interface IDeletionMethod
    {
        string Comment { get; }
    }

    public interface IAppliedDiscountItem
    {
        bool IsRounding { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        decimal Amount { get; }
        IProduct Product { get; }
        IRestaurantSection Kitchen { get; }
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderModifierItem
    {
        new Guid Id { get; }
        decimal? OpenPrice { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem, IOrderItem
    {
        new Guid Id { get; }
        IProduct Service { get; }
        IRestaurantSection Kitchen { get; }
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderItem
    {
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IRestaurantSection Kitchen { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        Guid LastChangedTerminalId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    /// <summary>A document in the host's markup; converts to and from its root element.</summary>
    public class Document
    {
        public XElement Markup { get; set; }

        public static implicit operator XElement(Document document) => document?.Markup;

        public static implicit operator Document(XElement markup) => markup == null ? null : new Document { Markup = markup };
    }

    public sealed class TextDocumentExtensions
    {
        public Document BeforeDocument { get; set; }
        public Document AfterDocument { get; set; }
    }

    public interface IPrintingDeviceInfo
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public static class CurrencyHelper
    {
        private const int CurrencyDecimals = 2;

        /// <summary>
        /// Splits <paramref name="total"/> over the parts in proportion to their sums, each share rounded to the
        /// currency's decimals, the shares adding up exactly to the total.
        /// </summary>
        public static decimal[] CurrencySpecificFractionalDistributeUniformly(decimal total, decimal[] parts)
        {
            var result = new decimal[parts.Length];
            var partsSum = parts.Sum();
            if (parts.Length == 0 || total == 0m || partsSum == 0m)
                return result;

            var distributed = 0m;
            var largest = 0;
            for (var i = 0; i < parts.Length; i++)
            {
                result[i] = Math.Round(total * parts[i] / partsSum, CurrencyDecimals, MidpointRounding.AwayFromZero);
                distributed += result[i];
                if (Math.Abs(parts[i]) > Math.Abs(parts[largest]))
                    largest = i;
            }
            result[largest] += total - distributed;
            return result;
        }
    }
}
