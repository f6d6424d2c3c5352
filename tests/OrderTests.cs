/*
 * Checks how order changes become fiscal order events and what the register does with them. Each
 * ChangeOrder call yields an order state, kept in Services.Instance.Storage, which
 * OrderDiffBuilder compares with the previous state to produce events such as Open, ItemsAdd,
 * ItemsDelete, InfoEdit, Delete and AnnulPrintedCheque. EventUploader queues these events for
 * sending to the register. The tests cover the XML content of uploaded events, deleted and moved
 * items in storage, upload retry and cashier registration, the GetStatus direct command,
 * operations that wait for pending events, the cancellation cheque of a deleted order, and text
 * documents sent to other printers.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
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
                // Tea going from 1 to 3 units is uploaded as an ItemsAdd of the 2 new units
                // (4.00), not as a new line. Result sums run 0, 2.00 and 6.00, then 9.50 once Cake
                // is added.
                tea.Amount = 3;
                order.Items.Add(rig.Item("Cake", 3.5m));
                Rig.Host.ChangeOrder(order);
                Rig.Eventually(() => rig.SendEventsCount == 0);

                var events = rig.UploadedEvents;
                Assert.Equal(new[] { "Open", "ItemsAdd", "ItemsAdd", "ItemsAdd" }, events.Select(e => e.Element("eventType").Value));
                Assert.Equal(new[] { "0.00", "2.00", "6.00", "9.50" }, events.Select(e => e.Element("resultSum").Value));
                // Code and price are left out, so only name, amount and sum are compared.
                Assert.Equal("Tea 2.000 4.00", string.Join(" ", events[2].Descendants("i").Single().Elements().Where(x => x.Name != "code" && x.Name != "price").Select(x => x.Value)));
                Assert.Equal("Main: 5", events[0].Element("table").Value);
                // The last event carries the rig cashier's name, and storage keeps the final 9.50
                // result sum.
                Assert.Equal("Anna", events[3].Element("userName").Value);
                Assert.Equal(9.5m, Services.Instance.Storage.TryGetOrderState(order.Id).ResultSum);
            }
        }

        [Fact]
        public void ModifiersCompoundHalvesServiceDiscountsAndSectionsReachTheEventsAndTheCancellationCheque()
        {
            using (var rig = new Rig())
            {
                var steak = rig.Item("Steak", 10m);
                var pepper = rig.Item("Pepper", 0.5m);
                steak.AssignedModifiers.AddRange(new[] { rig.Item("Sauce", 1m), pepper });
                ((TerminalsGroup)rig.Section.TerminalsGroup).FiscalSectionMap[steak.Product.CookingPlaceType.Id] = 3;
                // A compound pizza of two halves gives two lines at half amount: 8.00 x 0.5 = 4.00
                // and 10.00 x 0.5 = 5.00.
                var pizza = new OrderCompoundItem { Kitchen = rig.Section, PrimaryComponent = rig.Item("Margherita", 8m, 0.5m), SecondaryComponent = rig.Item("Diavola", 10m, 0.5m) };
                var delivery = new OrderServiceItem { Service = new Product { Name = "Delivery", Number = "900", Price = 3m }, Kitchen = rig.Section, TaxPercent = 21m };
                var order = rig.Order(steak);
                order.Items.AddRange(new IOrderRootItem[] { pizza, delivery });
                var discount = new AppliedDiscount();
                discount.DiscountSumByOrderItemId[steak.Id] = 1m;
                var increase = new AppliedDiscount();
                // A negative amount in an AppliedDiscount acts as an increase: Delivery 3.00
                // becomes 3.50 in both the event and the cheque. The 1.00 discount leaves Steak's
                // last column at 9.00.
                increase.DiscountSumByOrderItemId[delivery.Id] = -0.5m;
                order.AppliedDiscounts.AddRange(new[] { discount, increase });
                Rig.Host.ChangeOrder(order);
                pepper.Deleted = true;
                pepper.DeletionMethod = new DeletionMethod { Comment = "Too hot" };
                pizza.Deleted = true;
                pizza.DeletionMethod = new DeletionMethod { Comment = "Cold" };
                Rig.Host.ChangeOrder(order);
                Rig.Eventually(() => rig.SendEventsCount == 0);

                var events = rig.UploadedEvents;
                Assert.Equal(new[] { "Steak 05 1.000 10.00 10.00 9.00", "Sauce 05 1.000 1.00 1.00", "Pepper 06 1.000 0.50 0.50",
                        "Margherita 010 0.500 8.00 4.00", "Diavola 07 0.500 10.00 5.00", "Delivery 900 1.000 3.50 3.50" },
                    events[1].Descendants("i").Select(i => string.Join(" ", i.Elements().Select(x => x.Value))));
                // 23.00 = 9.00 + 1.00 + 0.50 + 4.00 + 5.00 + 3.50. After Pepper and the whole
                // pizza are deleted, 23.00 - 0.50 - 9.00 = 13.50. Each deleted line carries its
                // deletion comment, and the pizza's comment appears on both halves.
                Assert.Equal("23.00", events[1].Element("resultSum").Value);
                Assert.Equal(new[] { "Pepper 06 1.000 0.50 0.50 Too hot", "Margherita 010 0.500 8.00 4.00 Cold", "Diavola 07 0.500 10.00 5.00 Cold" },
                    events[2].Element("deletedItems").Elements("i").Select(i => string.Join(" ", i.Elements().Select(x => x.Value))));
                Assert.Equal("13.50", events[2].Element("resultSum").Value);

                // Setting Deleted status makes ChangeOrder print a cancelled receipt. The regex
                // back-reference ties each VOID to the position of the line it voids. There are
                // three voids in all, and the document is cancelled right after Diavola's.
                order.Status = OrderStatus.Deleted;
                Rig.Host.ChangeOrder(order);

                var cheque = rig.Tape.Substring(rig.Tape.LastIndexOf("==== RECEIPT"));
                Assert.Matches(@"Steak \[05\] 1.000 x 10.00  VAT0  dept 3\n +discount -1.00\n", cheque);
                Assert.Matches(@"Delivery \[900\] 1.000 x 3.50 ", cheque);
                Assert.Matches(@" (\d+) Pepper [^\n]+\n[^\n]+\n +\d+ VOID of \1  -0.50\n", cheque);
                Assert.Matches(@" (\d+) Diavola [^\n]+\n[^\n]+\n +\d+ VOID of \1  -5.00\n\*\*\*\* DOCUMENT CANCELLED", cheque);
                Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(cheque, "VOID").Count);
            }
        }

        [Fact]
        public void DiffBuilderGivesEachEventKindWithItsSums()
        {
            var id = Guid.NewGuid();
            // Items are priced 2 each and SumBeforeDiscount defaults to the after-discount sum, so
            // only Tea carries a discount (4.00 before, 3.60 after).
            OrderStateItemDto Item(string name, decimal amount, decimal sum, decimal before = 0) => new OrderStateItemDto
            {
                OrderId = id, OrderItemId = Guid.NewGuid(), Name = name, Price = 2m, Amount = amount, SumAfterDiscount = sum, SumBeforeDiscount = before == 0 ? sum : before
            };
            OrderStateDto State(string table, params OrderStateItemDto[] items) =>
                new OrderStateDto { OrderId = id, Number = "7", Table = table, OrderItems = items.ToList() };
            // Each event is flattened to type, sum before, sum after, discount and items. A null
            // value interpolates as nothing, which is where the double spaces in the expected
            // strings come from.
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

            // Opening yields Open, then an ItemsAdd of the whole content: 4 + 2 = 6 before
            // discount and 5.6 after, hence discount 0.4. An item shows an after-discount sum only
            // when it differs from its sum.
            Assert.Equal("Open  0  ; ItemsAdd 0 5.6 0.4 Teax2=4/3.6,Soupx1=2/", Describe(null, opened));
            // Tea going from 2 to 3 units at an undiscounted 6.00 adds 6.00 - 3.60 = 2.40 as one
            // unit, lifting the total from 5.6 to 8 with no discount left.
            Assert.Equal("ItemsAdd 5.6 8  Teax1=2.4/", Describe(opened, State("1", moreTea, soup)));
            // Tea going from 2 to 1 units first deletes one unit at price 2, giving 3.6. The new
            // Tea sum of 5 is not explained by the amounts, so an InfoEdit follows. It takes the
            // total to 5 + 2 = 7 with discount 6 - 7 = -1.
            Assert.Equal("ItemsDelete 5.6 3.6 0.4 Teax1=2/; InfoEdit 3.6 7 -1 ", Describe(opened, State("1", lessTeaDearer, soup)));
            // An item deleted after print is reported as an ItemsDelete of its whole amount.
            Assert.Equal("ItemsDelete 5.6 3.6 0.4 Soupx1=2/", Describe(opened, State("1", tea, deletedSoup)));
            // A table change alone is an InfoEdit with no prior sum.
            Assert.Equal("InfoEdit  5.6 0.4 ", Describe(opened, State("2", tea, soup)));
            // Deleting the order after a printed item was deleted gives ItemsDelete, then
            // AnnulPrintedCheque. With no such item it is a plain Delete, and a closed order
            // yields no events at all.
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
                // The second order, now holding Tea, is reported before the first loses both
                // items. Only Cake is then stored as deleted, while Tea stays in the first order's
                // state marked as moved.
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
                // Until a cashier is set, the Open and ItemsAdd events stay queued.
                Assert.Equal(2, rig.SendEventsCount);

                // With a fault set, uploads keep failing after the cashier is set, yet only one
                // error message is raised. Clearing the fault and changing the order lets the
                // queue drain, and a single notification says sending resumed.
                Rig.Fault(1);
                Rig.Host.ChangeCurrentUser(rig.Cashier);
                Rig.Eventually(() => rig.FailedUploads > 1);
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
        public void CancelledWaitLeavesTheRetryOfOtherEventsRunning()
        {
            using (new Rig())
            {
                // The first request produces a dto until three sends have been tried, and its
                // sender throws on the first two, so it retries in the background. A second,
                // real-time request whose third argument returns true makes its own Wait throw
                // AggregateException. The background retry still reaches its third attempt.
                var uploader = new EventUploader();
                uploader.SetCashierName("Anna");
                var attempts = 0;
                uploader.StartUploadRequest(() => attempts < 3 ? new SendEventDto() : null,
                    dto => { if (++attempts < 3) throw new DeviceException("Printer error"); }, () => false, EventUploader.UploadPriority.Background);
                Rig.Eventually(() => attempts == 2);
                var cancelled = uploader.StartUploadRequest(() => new SendEventDto(), dto => { }, () => true, EventUploader.UploadPriority.RealTime);

                Assert.Throws<AggregateException>(() => cancelled.Wait());
                Rig.Eventually(() => attempts == 3);
            }
        }

        [Fact]
        public void CashierChangeRegistersTheCashierOrTheDefaultOne()
        {
            using (var rig = new Rig())
            {
                // A user who is not the rig's cashier is registered under their own name, as the
                // log line shows. A null user falls back to the Self-service cashier name on the
                // tape.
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
                // GetStatus returns text lines. With no fault, printer and fiscal memory are OK
                // and the error mask is 0. After Rig.Fault(1), the printer line reads error and
                // extra lines name the fault. Any other command throws ArgumentException.
                var status = rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("GetStatus", "") }, rig.Cashier).Document.Lines;
                Rig.Fault(1);
                var faulty = rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("GetStatus", "") }, rig.Cashier).Document.Lines;

                Assert.Equal(new[] { "Printer: OK", "Fiscal memory: OK", "Error mask: 0", "Unsent order events: 0" }, status);
                Assert.Equal(new[] { "Printer: error", "Fiscal memory: OK", "Extended error: (1) Printer error: out of paper or cover open", "Error mask: 1", "  Printer error", "Unsent order events: 0" }, faulty);
                Assert.Throws<ArgumentException>(() => rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("Reboot", "") }, rig.Cashier));
                // Skipping the first three lines leaves the upload part: the new order's two
                // events are still unsent, and the last upload error is reported.
                rig.WhileUploadFails(() => Rig.Host.ChangeOrder(rig.Order(rig.Item("Tea", 2m))));
                Assert.Equal(new[] { "Unsent order events: 2", "Last order event upload error: (1) Printer error: out of paper or cover open" },
                    rig.Device.DirectIo(new DirectIoTask { Command = new SupportedCommand("GetStatus", "") }, rig.Cashier).Document.Lines.Skip(3));
            }
        }

        [Fact]
        public void BeforeDeleteServiceChequeAndBillWaitForTheOrderEvents()
        {
            using (var rig = new Rig())
            {
                var order = rig.Order();
                // Each pass adds an item and leaves its events unsent. Every operation must still
                // return true and leave nothing queued, so each one gets the pending events
                // uploaded before it completes.
                foreach (var operation in new Func<bool>[] { () => Rig.Host.DeleteOrder(order, rig.Cashier, rig.View),
                             () => Rig.Host.PrintServiceCheque(order, rig.Cashier, rig.View), () => Rig.Host.PrintBill(order, rig.Cashier, rig.View) })
                {
                    order.Items.Add(rig.Item("Tea", 2m));
                    rig.WhileUploadFails(() => Rig.Host.ChangeOrder(order));

                    Assert.True(operation());
                    Assert.Equal(0, rig.SendEventsCount);
                }
            }
        }

        [Fact]
        public void BeforeDeleteServiceChequeAndBillAreCancelledWhenNotStartedOrOnDeviceError()
        {
            using (var rig = new Rig(start: false))
            {
                var order = rig.Order(rig.Item("Tea", 2m));
                // A device not yet started refuses deletion, and after a fault all three
                // operations return false. Every failure reaches the host's error messages, but
                // only the service cheque and bill also show a popup in the view.
                Assert.False(Rig.Host.DeleteOrder(order, rig.Cashier, rig.View));
                rig.Device.Start();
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
                // Soup's deletion is reported before the order is deleted, so the cancellation
                // receipt lists Tea, then Soup with a 4.00 void. The receipt ends cancelled, and
                // income is unchanged.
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
                // Kitchen has no cash register entry, so this device prints its document as a
                // bordered NOT PRINTED block with the center line padded. Printing to the device
                // itself or to Till, which has a cash register entry, adds nothing more to the
                // tape.
                var kitchen = new PrintingDeviceInfo { Name = "Kitchen", Font0Width = 32 };
                var till = new PrintingDeviceInfo { Name = "Till" };
                Rig.Host.PrintingDevices.AddRange(new[] { kitchen, till });
                Rig.Host.CashRegisters.Add(new CashRegisterInfo { Id = till.Id });
                var document = new XElement("doc", new XElement("center", "KITCHEN ORDER"), new XElement("f1", "Soup x2"));

                Assert.True(Rig.Host.PrintTextDocument(kitchen.Id, document));
                var tape = rig.Tape;
                Assert.True(Rig.Host.PrintTextDocument(rig.DeviceId, document));
                Assert.True(Rig.Host.PrintTextDocument(till.Id, document));

                Assert.Matches(@"NOT PRINTED ----\n\| +KITCHEN ORDER\n\| Soup x2\n---- END #\d+ \(NOT PRINTED\)", tape);
                Assert.Equal(tape, rig.Tape);
                // The host's printed copies show that only the Kitchen document gets header lines
                // before it and footer lines after it. The other two pass through unchanged.
                var printed = Rig.Host.PrintedDocuments.Select(p => string.Join("|", p.markup.Elements().Select(e => e.Value.Trim()))).ToList();
                Assert.Equal("IXRINIX DEMO RESTAURANT|Riga, Brivibas iela 1|VAT reg. LV40000000000|KITCHEN ORDER|Soup x2|Thank you!|Welcome back", printed[0]);
                Assert.Equal("KITCHEN ORDER|Soup x2", printed[1]);
                Assert.Equal(printed[1], printed[2]);
            }
        }
    }
}
