namespace Brarovo.Front.Api.GarmeZa.Serializer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Brarovo.Front.Api.GarmeZa.Dto;
	using Brarovo.Front.Api.GarmeZa.LocalStorage;
	using System.Xml.Linq;

	/// <summary>
	/// The dto serializer.
	/// </summary>
	public static class DtoSerializer
	{
		/// <summary>
		/// The root element name.
		/// </summary>
		private const string RootElementName = "r";
	    #region Constants for elements of order

	    /// <summary>
	    /// The event type element name.
	    /// </summary>
	    private const string EventTypeElementName = "eventType";
	    
	    /// <summary>
	    /// The number element name.
	    /// </summary>
	    private const string NumberElementName = "number";
	    
	    /// <summary>
	    /// The date time element name.
	    /// </summary>
	    private const string DateTimeElementName = "dateTime";
	    
	    /// <summary>
	    /// The table element name.
	    /// </summary>
	    private const string TableElementName = "table";
	    
	    /// <summary>
	    /// The waiter name element name.
	    /// </summary>
	    private const string WaiterNameElementName = "waiterName";
	    
	    /// <summary>
	    /// The user name element name.
	    /// </summary>
	    private const string UserNameElementName = "userName";
	    
	    /// <summary>
	    /// The result sum element name.
	    /// </summary>
	    private const string ResultSumElementName = "resultSum";

	    /// <summary>
	    /// The result sum before element name.
	    /// </summary>
	    private const string ResultSumBeforeElementName = "resultSumBefore";

	    private const string DiscountSumElementName = "discountSum";
	    
	    /// <summary>
	    /// The items element name.
	    /// </summary>
	    private const string ItemsElementName = "items";

	    /// <summary>
	    /// The deleted items element name.
	    /// </summary>
	    private const string DeletedItemsElementName = "deletedItems";
	    
	    /// <summary>
	    /// The item element name.
	    /// </summary>
	    private const string ItemElementName = "i";
	    
	    /// <summary>
	    /// The item name element name.
	    /// </summary>
	    private const string ItemNameElementName = "name";

	    /// <summary>
	    /// The item code element name.
	    /// </summary>
	    private const string ItemCodeElementName = "code";
	    
	    /// <summary>
	    /// The item amount element name.
	    /// </summary>
	    private const string ItemAmountElementName = "amount";

	    /// <summary>
	    /// The item per unit price element name.
	    /// </summary>
	    private const string ItemPriceElementName = "price";
	    
	    /// <summary>
	    /// The item sum element name.
	    /// </summary>
	    private const string ItemSumElementName = "sum";

	    private const string ItemSumAfterDiscountElementName = "sumAfterDiscount";

	    private const string ItemDeletionReasonElementName = "deletetionReason";

	    #endregion

		/// <summary>
		/// The date time format.
		/// </summary>
		private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";

	    #region Methods

	    /// <summary>
	    /// The serialize.
	    /// </summary>
	    /// <param name="evt">The event.</param>
	    /// <param name="eventItems">The items.</param>
	    /// <returns>Serialized event and items.</returns>
	    /// <exception cref="ArgumentNullException"></exception>
	    public static string SerializeEvent(SendEventEntity evt, IList<SendEventItemEntity> eventItems)
	    {
	        if (evt == null)
	        {
	            throw new ArgumentNullException(nameof(evt));
	        }

	        var document = new XDocument();

	        CreateRootElement(document, evt, eventItems);

	        return document.ToString();
	    }

	    #endregion

	    #region Create Xml 

	    /// <summary>
	    /// The create root element.
	    /// </summary>
	    /// <param name="document">
	    /// The document.
	    /// </param>
	    /// <param name="eventItems">The event items</param>
	    /// <param name="evt">The order.</param>
	    private static void CreateRootElement(XDocument document, SendEventEntity evt, IList<SendEventItemEntity> eventItems)
		{
			var root = new XElement(RootElementName);

			document.Add(root);

			var eventTypeElement = new XElement(EventTypeElementName, evt.EventType.ToString("G"));
			root.Add(eventTypeElement);
											   
			var numberElement = new XElement(NumberElementName, evt.Number);
			root.Add(numberElement);

			var orderDateElement = new XElement(DateTimeElementName, evt.DateTime.ToString(DateTimeFormat));
			root.Add(orderDateElement);

			if (!string.IsNullOrEmpty(evt.Table))
			{
				var tableElement = new XElement(TableElementName, evt.Table);
				root.Add(tableElement);
			}

			if (!string.IsNullOrEmpty(evt.UserName))
			{
				var userNameElement = new XElement(UserNameElementName, evt.UserName);
				root.Add(userNameElement);
			}

			var orderElement = new XElement(ResultSumElementName, evt.ResultSum.ToString("F2", CultureInfo.InvariantCulture));
			root.Add(orderElement);

			if (eventItems != null && eventItems.Any())
			{
				var items = new XElement(evt.EventType == SendEventType.ItemsDelete ? DeletedItemsElementName : ItemsElementName);
				foreach (var eventItem in eventItems)
				{
					var itemElement = CreateItemElement(eventItem);

					items.Add(itemElement);
				}

				root.Add(items);
			}

			if (!string.IsNullOrEmpty(evt.WaiterName))
			{
				var waiterElement = new XElement(WaiterNameElementName, evt.WaiterName);
				root.Add(waiterElement);
			}

			if (evt.ResultSumBefore.HasValue)
			{
				var orderBeforeElement = new XElement(ResultSumBeforeElementName, evt.ResultSumBefore.Value.ToString("F2", CultureInfo.InvariantCulture));
				root.Add(orderBeforeElement);
			}

			if (evt.DiscountSum.HasValue)
			{
				var discountSumElement = new XElement(DiscountSumElementName, evt.DiscountSum.Value.ToString("F2", CultureInfo.InvariantCulture));
				root.Add(discountSumElement);
			}
		}

		/// <summary>
		/// The create item element.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// Item element.
		/// </returns>
		private static XElement CreateItemElement(SendEventItemEntity item)
		{
			var element = new XElement(ItemElementName);

			var nameElement = new XElement(ItemNameElementName, item.Name);
			element.Add(nameElement);

			var codeElement = new XElement(ItemCodeElementName, item.Code);
			element.Add(codeElement);

			var amountElement = new XElement(ItemAmountElementName, item.Amount.ToString("F3", CultureInfo.InvariantCulture));
			element.Add(amountElement);

			var priceElement = new XElement(ItemPriceElementName, item.Price.ToString("F2", CultureInfo.InvariantCulture));
			element.Add(priceElement);

			var sumElement = new XElement(ItemSumElementName, item.Sum.ToString("F2", CultureInfo.InvariantCulture));
			element.Add(sumElement);

			if (item.SumAfterDiscount.HasValue)
			{
				var sumAfterDiscountElement = new XElement(ItemSumAfterDiscountElementName, item.SumAfterDiscount.Value.ToString("F2", CultureInfo.InvariantCulture));
				element.Add(sumAfterDiscountElement);
			}

			if (!string.IsNullOrEmpty(item.DeletionReason))
			{
				var deletionReasonElement = new XElement(ItemDeletionReasonElementName, item.DeletionReason);
				element.Add(deletionReasonElement);
			}

			return element;
		}

		#endregion
	}
}
