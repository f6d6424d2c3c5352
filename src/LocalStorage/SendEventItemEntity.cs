using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    [Table(Name = "SendEventItems")]
    public sealed class SendEventItemEntity
    {
        /// <summary>
        /// The database generates this key, so an inserted item needs no id of its own.
        /// </summary>
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id { get; set; }

        /// <summary>
        /// Holds SendEventEntity.Id with no mapped association. Items are therefore read and
        /// deleted by separate queries.
        /// </summary>
        [Column]
        public System.Guid SendEventId { get; set; }

        [Column]
        public string Name { get; set; } // Название.

        [Column]
        public string Code { get; set; } // Артикул, code.

        [Column]
        public decimal Amount { get; set; } // Количество.

        [Column]
        public decimal Price { get; set; } // Цена.

        [Column]
        public decimal Sum { get; set; } // Сумма с учетом количества блюд до применения скидки.

        [Column]
        public decimal? SumAfterDiscount { get; set; } // Сумма с учетом количества блюд после применения скидки.

        [Column]
        public string DeletionReason { get; set; }
    }
}
