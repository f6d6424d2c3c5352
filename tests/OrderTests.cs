using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.InternalServices;
using Brarovo.Front.Api.Host;
using Xunit;

namespace Brarovo.Front.Api.GarmeZa.Tests
{
    public class OrderTests
    {
        [Fact]
        public void OrderChangesAreStoredDiffedAndUploadedInOrderAsXml()
        {
            using (var rig = new Rig())
            {
                var tea = rig.Item("Tea", 2m);
                var order = rig.Order(tea);
                Rig.Host.ChangeOrder(order);
                tea.Amount = 3;
                order.Items.Add(rig.Item("Cake", 3.5m));
                Rig.Host.ChangeOrder(order);
                Rig.Eventually(() => rig.SendEventsCount == 0);

                var events = XDocument.Parse("<t>" + string.Join("", rig.Tape.Split('\n').Where(l => !l.StartsWith("["))) + "</t>").Root.Elements("r").ToList();
                Assert.Equal(new[] { "Open", "ItemsAdd", "ItemsAdd", "ItemsAdd" }, events.Select(e => e.Element("eventType").Value));
                Assert.Equal(new[] { "0.00", "2.00", "6.00", "9.50" }, events.Select(e => e.Element("resultSum").Value));
                Assert.Equal("Tea 2.000 4.00", string.Join(" ", events[2].Descendants("i").Single().Elements().Where(x => x.Name != "code" && x.Name != "price").Select(x => x.Value)));
                Assert.Equal("Main: 5", events[0].Element("table").Value);
                Assert.Equal("Anna", events[3].Element("userName").Value);
                Assert.Equal(9.5m, Services.Instance.Storage.TryGetOrderState(order.Id).ResultSum);
            }
        }

        [Fact]
        public void DiffBuilderGivesEachEventKindWithItsSums()
        {
            var id = Guid.NewGuid();
            OrderStateItemDto Item(string name, decimal amount, decimal sum, decimal before = 0) => new OrderStateItemDto
            {
                OrderId = id, OrderItemId = Guid.NewGuid(), Name = name, Price = 2m, Amount = amount, SumAfterDiscount = sum, SumBeforeDiscount = before == 0 ? sum : before
            };
            OrderStateDto State(string table, params OrderStateItemDto[] items) =>
                new OrderStateDto { OrderId = id, Number = "7", Table = table, OrderItems = items.ToList() };
            string Describe(OrderStateDto before, OrderStateDto after) => string.Join("; ", OrderDiffBuilder.GetDiffEvents(before, after)
                .Select(e => $"{e.EventType} {e.ResultSumBefore} {e.ResultSum} {e.DiscountSum} {string.Join(",", e.OrderItems.Select(i => $"{i.Name}x{i.Amount}={i.Sum}/{i.SumAfterDiscount}"))}"));

            var tea = Item("Tea", 2, 3.6m, 4m);
            var soup = Item("Soup", 1, 2m);
            var opened = State("1", tea, soup);
            var moreTea = tea.Clone();
            moreTea.Amount = 3;
            moreTea.SumAfterDiscount = 6m;
            moreTea.SumBeforeDiscount = 6m;
            var lessTeaDearer = tea.Clone();
            lessTeaDearer.Amount = 1;
            lessTeaDearer.SumAfterDiscount = 5m;
            var deletedSoup = soup.Clone();
            deletedSoup.IsDeletedAfterPrint = true;
            deletedSoup.DeletionReason = "Spilt";
            var closed = State("1", tea);
            closed.IsClosed = true;
            var deleted = State("1", tea, deletedSoup);
            deleted.IsDeleted = true;

            Assert.Equal("Open  0  ; ItemsAdd 0 5.6 0.4 Teax2=4/3.6,Soupx1=2/", Describe(null, opened));
            Assert.Equal("ItemsAdd 5.6 8  Teax1=2.4/", Describe(opened, State("1", moreTea, soup)));
            Assert.Equal("ItemsDelete 5.6 7.6 0.4 Teax1=2/; InfoEdit 7.6 7 -1 ", Describe(opened, State("1", lessTeaDearer, soup)));
            Assert.Equal("ItemsDelete 5.6 3.6 0.4 Soupx1=2/", Describe(opened, State("1", tea, deletedSoup)));
            Assert.Equal("InfoEdit  5.6 0.4 ", Describe(opened, State("2", tea, soup)));
            Assert.Equal("ItemsDelete 5.6 3.6 0.4 Soupx1=2/; AnnulPrintedCheque  0  ", Describe(opened, deleted));
            deleted.OrderItems[1] = soup;
            Assert.Equal("Delete  0  ", Describe(opened, deleted));
            Assert.Equal("", Describe(closed, State("2")));
        }

        [Fact]
        public void ItemMovedToAnotherOrderIsNotStoredAsDeleted()
        {
            using (var rig = new Rig())
            {
                var tea = rig.Item("Tea", 2m);
                var cake = rig.Item("Cake", 3m);
                var first = rig.Order(tea, cake);
                Rig.Host.ChangeOrder(first);
                var second = rig.Order(tea);
                first.Items.Remove(tea);
                first.Items.Remove(cake);
                Rig.Host.ChangeOrder(second);
                Rig.Host.ChangeOrder(first);

                Assert.Equal(new[] { "Cake" }, Services.Instance.Storage.GetDeletedOrderStateItems(first.Id).Select(i => i.Name));
                Assert.True(Services.Instance.Storage.TryGetOrderState(first.Id).OrderItems.Single(i => i.Name == "Tea").IsMovedToAnotherOrder);
            }
        }

        [Fact]
        public void UploadWaitsForTheCashierThenFailsOnceAndResumes()
        {
            using (var rig = new Rig(start: false))
            {
                rig.Device.Start();
                var order = rig.Order(rig.Item("Tea", 2m));
                Rig.Host.ChangeOrder(order);
                Assert.Equal(2, rig.SendEventsCount);

                Rig.Fault(1);
                Rig.Host.ChangeCurrentUser(rig.Cashier);
                Rig.Eventually(() => rig.LogText.Split(new[] { "SendEvent failed" }, StringSplitOptions.None).Length > 2);
                Assert.Equal(new[] { "Order events can't be sent to the fiscal register: Printer error: out of paper or cover open" }, Rig.Host.ErrorMessages);
                Rig.Fault(0);
                order.Items.Add(rig.Item("Soup", 4m));
                Rig.Host.ChangeOrder(order);
                Rig.Eventually(() => rig.SendEventsCount == 0);

                Assert.Equal(new[] { "Order events are being sent to the fiscal register again." }, Rig.Host.NotificationMessages);
                Assert.Contains("[order event, cashier Anna]", rig.Tape);
            }
        }

        [Fact]
        public void CashierChangeRegistersTheCashierOrTheDefaultOne()
        {
            using (var rig = new Rig())
            {
                Rig.Host.ChangeCurrentUser(new User { Name = "Boris" });
                Rig.Host.ChangeOrder(rig.Order(rig.Item("Tea", 2m)));
                Rig.Eventually(() => rig.SendEventsCount == 0);
                Rig.Host.ChangeCurrentUser(null);
                Rig.Host.ChangeOrder(rig.Order(rig.Item("Cake", 2m)));
                Rig.Eventually(() => rig.SendEventsCount == 0);

                Assert.Contains("[order event, cashier Boris]", rig.Tape);
                Assert.Contains("[order event, cashier Self-service cashier]", rig.Tape);
                Assert.Contains("line1=Boris, type=0, print=False, login=False", rig.LogText);
            }
        }

        [Fact]
        public void DirectIoGetStatusReportsPrinterAndUploadStateAndRefusesOtherCommands()
        {
            using (var rig = new Rig())
            {
                var status = rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("GetStatus", "") }, rig.Cashier).Document.Lines;
                Rig.Fault(1);
                var faulty = rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("GetStatus", "") }, rig.Cashier).Document.Lines;

                Assert.Equal(new[] { "Printer: OK", "Fiscal memory: OK", "Error mask: 0", "Unsent order events: 0" }, status);
                Assert.Equal(new[] { "Printer: error", "Fiscal memory: OK", "Extended error: (1) Printer error: out of paper or cover open", "Error mask: 1", "  Printer error", "Unsent order events: 0" }, faulty);
                Assert.Throws<ArgumentException>(() => rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("Reboot", "") }, rig.Cashier));
            }
        }

        [Fact]
        public void BeforeDeleteServiceChequeAndBillWaitForEventsAndAreCancelledOnDeviceError()
        {
            using (var rig = new Rig(start: false))
            {
                var order = rig.Order(rig.Item("Tea", 2m));
                Assert.False(Rig.Host.DeleteOrder(order, rig.Cashier, rig.View));
                rig.Device.Start();
                Rig.Host.ChangeCurrentUser(rig.Cashier);
                Rig.Host.ChangeOrder(order);

                Assert.True(Rig.Host.PrintBill(order, rig.Cashier, rig.View));
                Assert.Equal(0, rig.SendEventsCount);
                Rig.Fault(1);
                Assert.False(Rig.Host.DeleteOrder(order, rig.Cashier, rig.View));
                Assert.False(Rig.Host.PrintServiceCheque(order, rig.Cashier, rig.View));
                Assert.False(Rig.Host.PrintBill(order, rig.Cashier, rig.View));

                Assert.Equal(new[] { "The order can't be deleted: the Ixrinix cash register is not started.", "The order can't be deleted: Printer error",
                    "The service cheque can't be printed: Printer error", "The bill can't be printed: Printer error" }, Rig.Host.ErrorMessages);
                Assert.Equal(new[] { "The service cheque can't be printed: Printer error", "The bill can't be printed: Printer error" }, rig.View.Popups);
            }
        }

        [Fact]
        public void DeletedOrderGetsACancellationCheque()
        {
            using (var rig = new Rig())
            {
                var soup = rig.Item("Soup", 4m);
                var order = rig.Order(soup, rig.Item("Tea", 2m));
                Rig.Host.ChangeOrder(order);
                soup.Deleted = true;
                Rig.Host.ChangeOrder(order);
                var before = rig.Device.GetCashRegisterData();
                order.Status = OrderStatus.Deleted;

                Rig.Host.ChangeOrder(order);

                Assert.Matches(@"RECEIPT[\s\S]+Order: 1\n[\s\S]+ Tea [^\n]+\n[^\n]+\n +\d+ Soup [^\n]+\n[^\n]+\n +\d+ VOID of \d+  -4.00\n\*\*\*\* DOCUMENT CANCELLED", rig.Tape);
                Assert.Equal(before.TotalIncomeSum, rig.Device.GetCashRegisterData().TotalIncomeSum);
            }
        }

        [Fact]
        public void TextDocumentOnAnotherPrinterIsRegisteredAndGetsHeaderAndFooter()
        {
            using (var rig = new Rig())
            {
                var kitchen = new PrintingDeviceInfo { Name = "Kitchen", Font0Width = 32 };
                Rig.Host.PrintingDevices.Add(kitchen);
                var document = new XElement("doc", new XElement("center", "KITCHEN ORDER"), new XElement("f1", "Soup x2"));

                Assert.True(Rig.Host.PrintTextDocument(kitchen.Id, document));
                var tape = rig.Tape;
                Assert.True(Rig.Host.PrintTextDocument(rig.DeviceId, document));

                Assert.Matches(@"NOT PRINTED ----\n\| +KITCHEN ORDER\n\| Soup x2\n---- END #\d+ \(NOT PRINTED\)", tape);
                Assert.Equal(tape, rig.Tape);
                var printed = Rig.Host.PrintedDocuments.Select(p => string.Join("|", p.markup.Elements().Select(e => e.Value.Trim()))).ToList();
                Assert.Equal("IXRINIX DEMO RESTAURANT|Riga, Brivibas iela 1|VAT reg. LV40000000000|KITCHEN ORDER|Soup x2|Thank you!|Welcome back", printed[0]);
                Assert.Equal("KITCHEN ORDER|Soup x2", printed[1]);
            }
        }
    }
}
