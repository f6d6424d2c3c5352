/*
 * Maps the Orders table, which holds one stored snapshot per order keyed by OrderId;
 * DataContext.InsertOrUpdate inserts the row or overwrites its values from an OrderStateDto.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    [Table(Name = "Orders")]
    public sealed class OrderStateEntity
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        [Column]
        public string Number { get; set; }

        [Column]
        public string Table { get; set; }

        [Column]
        public string WaiterName { get; set; }

        [Column]
        public string UserName { get; set; }

        [Column]
        public decimal ResultSum { get; set; }

        [Column]
        public bool IsDeleted { get; set; }

        [Column]
        public bool IsClosed { get; set; }
    }
}
