/*
 * Maps the SendEvents table, a queue of order events. The items of each event are stored in
 * SendEventItems, linked by SendEventId.
 */
using System;
using System.Data.Linq.Mapping;
using Brarovo.Front.Api.GarmeZa.Dto;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    [Table(Name = "SendEvents")]
    public sealed class SendEventEntity
    {
        /// <summary>
        /// A public field rather than a property; LINQ to SQL maps fields as well.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid Id;

        /// <summary>
        /// An identity column filled by the database on insert. It increases with each insert, so
        /// ordering by it gives insertion order and lets TryGetFirstSendEvent return the oldest
        /// event.
        /// </summary>
        [Column(DbType = "Int NOT NULL IDENTITY UNIQUE", IsDbGenerated = true)]
        public int Order { get; set; }

        [Column(CanBeNull = false)]
        public Guid OrderId { get; set; }

        [Column(CanBeNull = false)]
        public SendEventType EventType { get; set; }

        [Column(CanBeNull = false)]
        public DateTime DateTime { get; set; } // Время фиксации события.

        [Column(CanBeNull = false)]
        public string Number { get; set; } // Номер заказа.

        [Column(CanBeNull = true)]
        public string Table { get; set; } // Номер стола.

        [Column(CanBeNull = true)]
        public string WaiterName { get; set; } // Полное имя официанта.

        [Column(CanBeNull = true)]
        public string UserName { get; set; }

        [Column(CanBeNull = false)]
        public decimal ResultSum { get; set; } // Фактическая сумма к оплате.

        [Column(CanBeNull = true)]
        public decimal? ResultSumBefore { get; set; } // Сумма к оплате (до применения скидок).

        [Column(CanBeNull = true)]
        public decimal? DiscountSum { get; set; } // Сумма скидки.

        /// <summary>
        /// Starts from the DTO value and goes up by one on each
        /// DataContext.UpdateIncreaseErrorCount call; the event stays in the table.
        /// </summary>
        [Column(CanBeNull = false)]
        public int UploadErrorCount { get; set; } // Количество ошибок отправки события.
    }
}
