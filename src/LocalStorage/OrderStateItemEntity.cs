/*
 * Maps the OrderItems table, which holds the stored item rows of each order. The three flags
 * decide which rows the deleted and non-deleted queries and the moved-item check return.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    [Table(Name = "OrderItems")]
    public sealed class OrderStateItemEntity
    {
        /// <summary>
        /// Together with OrderId this makes a composite key, so the same item id can be stored once
        /// for every order it has appeared in.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderItemId { get; set; }

        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public string Code { get; set; }

        [Column]
        public decimal Amount { get; set; }

        [Column]
        public decimal Price { get; set; }

        [Column]
        public string Units { get; set; }

        /// <summary>
        /// Older databases receive this column through Storage.UpdateScript_RMS54230, with existing
        /// rows set to 1.
        /// </summary>
        [Column]
        public int Section { get; set; }

        [Column]
        public decimal? TaxPercent { get; set; }

        [Column]
        public decimal SumBeforeDiscount { get; set; }

        [Column]
        public decimal SumAfterDiscount { get; set; }

        [Column]
        public bool IsDeletedBeforePrint { get; set; }

        [Column]
        public bool IsDeletedAfterPrint { get; set; }

        [Column]
        public bool IsMovedToAnotherOrder { get; set; }

        [Column]
        public string DeletionReason { get; set; }
    }
}
