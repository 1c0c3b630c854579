using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Stand;
using Brarovo.Front.Api.SylaVia;
using Newtonsoft.Json.Linq;
using Xunit;
using static FrontPluginTests.TestFront;

namespace FrontPluginTests
{
    public class SylaViaTests : IDisposable
    {
        /// <summary>
        /// Loaded for each test, as xUnit creates a new instance of the class per test.
        /// </summary>
        readonly Front front = Load(typeof(SylaVia).Assembly, "sylavia.config");
        readonly SylaVia plugin = new SylaVia();

        public void Dispose() => plugin.Dispose();

        /// <summary>
        /// Sends one command with the anonymous data turned into a JObject, and fails the test with
        /// the plug-in's error message unless the answer succeeded.
        /// </summary>
        JToken Run(string action, object data = null)
        {
            var answer = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = action, data = data == null ? null : JObject.FromObject(data) });
            Assert.True(answer.success, answer.error_message);
            return answer.data;
        }

        /// <summary>
        /// Checks every 100 ms up to 100 times, about ten seconds, and returns the condition's last
        /// value so a late success still counts.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void StartPushesTablesStopListAndMenuThenAnswersPolledCommandsInOnePostUntilDisposed()
        {
            // The shared instance is disposed first, so the plug-in under test is the one started
            // below.
            plugin.Dispose();
            var commands = Path.Combine(Dir, "commands-test.json");
            // Under restaurant id 1 the file holds a getReserves command with an id and a
            // getTables command without one, the two commands the plug-in is to answer.
            File.WriteAllText(commands, "{\"1\":[{\"id\":\"" + Guid.NewGuid() + "\",\"action\":\"getReserves\"},{\"action\":\"getTables\"}]}");
            using (var service = new SylaViaService.Service("http://127.0.0.1:8085/", commands))
            {
                using (var started = new SylaVia())
                {
                    // A plug-in disposed by an earlier line may still post its start-up answers, so the
                    // polled answers are found by their content rather than by their place.
                    Assert.True(WaitFor(() => service.Posted.Any(p => p.Contains("sendReserves"))));
                    var init = JObject.Parse(service.Posted[0]);
                    Assert.Equal("1", (string)init["restaurant_id"]);
                    // The start-up post carries the tables answer followed by two actions without
                    // a name.
                    Assert.Equal(new[] { "sendTables", null, null }, init["actions"].Select(a => (string)a["action"]));
                    // Both polled commands come back in a single post, answered in the order they
                    // were given.
                    Assert.Equal(new[] { "sendReserves", "sendTables" }, JObject.Parse(service.Posted.Single(p => p.Contains("sendReserves")))["actions"].Select(a => (string)a["action"]));

                    front.Data.Reserves[0].Comment = "Изменено в фронте";
                    front.NotifyReserveChanged(front.Data.Reserves[0]);
                    // The post is read right after the notification, so the change is posted
                    // before NotifyReserveChanged returns, as one reserveChanged action carrying
                    // the new comment.
                    var pushed = JObject.Parse(service.Posted.Last())["actions"].Single();
                    Assert.Equal("reserveChanged", (string)pushed["action"]);
                    Assert.Equal("Изменено в фронте", (string)pushed["data"]["comment"]);
                }
                var count = service.Posted.Count;
                front.NotifyReserveChanged(front.Data.Reserves[0]);
                // After the plug-in is disposed, a further change posts nothing.
                Assert.Equal(count, service.Posted.Count);
            }
        }

        [Fact]
        public void AReserveChangedInTheFrontWhileAPollIsUnderwayIsPostedAfterIt()
        {
            plugin.Dispose();
            var posted = new List<string>();
            var polling = new ManualResetEventSlim();
            using (var listener = new HttpListener { Prefixes = { "http://127.0.0.1:8085/" } })
            {
                listener.Start();
                // The listener runs on a background thread; the empty catch ends the loop once
                // GetContext throws after the listener is disposed.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            // Posts are recorded under a lock because the test thread reads the
                            // list while this thread adds to it.
                            if (context.Request.HttpMethod == "POST")
                                lock (posted)
                                    posted.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                            else if (!polling.IsSet)
                            {
                                // The first poll is held for a second after signalling, so the
                                // reserve change below happens while that poll is still open.
                                polling.Set();
                                Thread.Sleep(1000);
                            }
                            // Every request gets a successful answer with no actions, so no poll
                            // hands the plug-in a command.
                            var body = Encoding.UTF8.GetBytes("{\"success\":true,\"actions\":[]}");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
                using (new SylaVia())
                {
                    Assert.True(polling.Wait(10000));
                    front.NotifyReserveChanged(front.Data.Reserves[0]);
                    // The change must still be posted once the held poll completes.
                    Assert.True(WaitFor(() => { lock (posted) return posted.Any(p => p.Contains("reserveChanged")); }));
                }
            }
        }

        [Fact]
        public void MenuIsATreeOfActiveDishesWithModifiersAndEmptyGroupsPruned()
        {
            // Only the two categories with active dishes remain, in this order; the hot category
            // holds Борщ in a nested category and the steak directly, each with its modifiers.
            var menu = Run("getMenu");
            var hot = menu["categories"].Single(c => (string)c["name"] == "Горячее");
            var borsch = hot["categories"].Single()["items"].Single();
            Assert.Equal("Борщ", (string)borsch["name"]);
            Assert.Equal("Сметана", (string)borsch["simpleModificators"].Single()["name"]);
            var steak = hot["items"].Single();
            // Group modifiers keep their order inside the single group.
            Assert.Equal(new[] { "Перечный соус", "Грибной соус" }, steak["groupModificators"].Single()["modificators"].Select(m => (string)m["name"]));
            Assert.Equal(new[] { "Горячее", "Напитки" }, menu["categories"].Select(c => (string)c["name"]));
        }

        [Fact]
        public void StopListTablesAndUnknownCommandsAreAnswered()
        {
            var stop = Run("getStopList");
            // The remaining amount comes back as a string.
            Assert.Equal("3", (string)stop.Single(p => (Guid)p["id"] == Product(2))["remain"]);

            var tables = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "getTables" });
            Assert.Equal("sendTables", tables.action);
            // Tables are grouped by section, and the first section lists table numbers 1 to 3.
            Assert.Equal(new[] { 1, 2, 3 }, tables.data["sections"][0]["tables"].Select(t => (int)t["number"]));

            var unknown = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "deleteEverything" });
            Assert.False(unknown.success);
            Assert.Equal("Неизвестная или неподдерживаемая команда", unknown.error_message);
        }

        [Fact]
        public void ReservesListsOpenOnesAndFailsWithAnEmptyListWhenNoneIsOpen()
        {
            var answer = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "getReserves" });
            Assert.Equal("sendReserves", answer.action);
            Assert.Equal(Reserve(1), (Guid)answer.data["reserves"].Single()["iiko_reserve_id"]);
            Assert.Equal("+79001234567", (string)answer.data["reserves"].Single()["phone"]);

            // The phone reported is the client's main one; with no phone marked main it is null.
            front.Data.Clients[0].Phones.ForEach(p => p.IsMain = false);
            Assert.Null((string)Run("getReserves")["reserves"].Single()["phone"]);

            // With no open reserve left, the answer fails but still carries an empty reserves
            // list.
            front.Data.Reserves[0].Status = ReserveStatus.Closed;
            answer = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "getReserves" });
            Assert.False(answer.success);
            Assert.Equal("Нет резервов", answer.error_message);
            Assert.Empty(answer.data["reserves"]);
        }

        [Fact]
        public void ReserveChangedCreatesAReserveForANewOrAKnownPhone()
        {
            // Without a reserve id a reserve is created, here with a new client built from the
            // unknown phone and the given name.
            var data = Run("reserveChanged", new { phone = "+79990001122", client_name = "Сидорова Анна", tables = new[] { new { id = Table(1) } }, started_time = new DateTime(2026, 12, 21, 20, 0, 0), duration = TimeSpan.FromMinutes(90), comment = "День рождения", guest_count = 6 });
            var created = front.Data.Reserves.Single(r => r.Id == (Guid)data["iiko_reserve_id"]);
            Assert.Equal("Сидорова Анна", created.Client.Name);
            Assert.Equal(new[] { 1 }, created.Tables.Select(t => t.Number));
            Assert.Equal((90, "День рождения", 6, "Dorrato"), (created.Duration.TotalMinutes, created.Comment, created.GuestsCount, created.ActivityType));

            // A phone the front already knows reuses that client: the client count stays 2, and
            // the client now has two reserves.
            Run("reserveChanged", new { phone = "+79001234567", tables = new[] { new { id = Table(3) } }, guest_count = 2 });
            Assert.Equal(2, front.Data.Clients.Count);
            Assert.Equal(2, front.Data.Reserves.Count(r => r.Client.Name == "Петров Иван"));
        }

        [Fact]
        public void ReserveChangedChangesCancelsOrFailsOnAnUnknownId()
        {
            var start = new DateTime(2026, 12, 20, 21, 0, 0);
            // With a known id every given field is copied onto the reserve, and three hours come
            // back as 180 minutes.
            Run("reserveChanged", new { iiko_reserve_id = Reserve(1), tables = new[] { new { id = Table(10) } }, remind = true, started_time = start, duration = TimeSpan.FromHours(3), comment = "Веранда", guest_count = 5 });
            var reserve = front.Data.Reserves[0];
            Assert.Equal((10, true, start, 180.0, "Веранда", 5), (reserve.Tables.Single().Number, reserve.ShouldRemind, reserve.EstimatedStartTime, reserve.Duration.TotalMinutes, reserve.Comment, reserve.GuestsCount));

            // Once the reserve is linked to an existing order, the next change leaves the tables
            // at 10 while the guest count still changes to 2.
            reserve.OrderId = Guid.Empty;
            front.Data.Orders.Add(new Order { Id = Guid.Empty, Number = 1 });
            Run("reserveChanged", new { iiko_reserve_id = Reserve(1), tables = new[] { new { id = Table(1) } }, guest_count = 2 });
            Assert.Equal((10, 2), (reserve.Tables.Single().Number, reserve.GuestsCount));

            // A Closed state closes the reserve with cancel reason Other and leaves the guest
            // count as it was.
            Run("reserveChanged", new { iiko_reserve_id = Reserve(1), state = "Closed" });
            Assert.Equal((ReserveStatus.Closed, ReserveCancelReason.Other, 2), (reserve.Status, reserve.CancelReason.Value, reserve.GuestsCount));

            var unknown = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "reserveChanged", data = JObject.FromObject(new { iiko_reserve_id = Guid.NewGuid() }) });
            Assert.False(unknown.success);
            Assert.Equal("Reserve not found", unknown.error_message);
        }

        [Fact]
        public void SendOrderCreatesTheOrderWithItemsModifiersCardAndReserve()
        {
            var data = Run("sendOrder", new
            {
                table = Table(10), customer = "Петров Иван", iiko_reserve_id = Reserve(1), discount_card = "1234567",
                items = new object[]
                {
                    new { id = Product(1), amount = 2, comment = "Без лука", simple_modificators = new[] { new { id = Product(11), amount = 3 } } },
                    new { id = Product(2), amount = 1, group_modificators = new[] { new { id = Group(6), modificators = new[] { new { id = Product(12), amount = 1 } } }, new { id = Guid.NewGuid(), modificators = new[] { new { id = Product(13), amount = 1 } } } } }
                }
            });
            var order = front.Data.Orders.Single();
            // The answer returns the new order's id and its total of 1890.
            Assert.Equal((order.Id, 1890m), ((Guid)data["id"], (decimal)data["total_sum"]));
            Assert.Equal(new[] { 10 }, order.Tables.Select(t => t.Number));
            Assert.Equal("Петров Иван", order.Guests.Single().Name);
            Assert.Equal("Без лука", order.Items[0].Comment.Comment);
            // The simple modifier requested with amount 3 is stored with amount 1.
            Assert.Equal(1, order.Items[0].Modifiers.Single().Amount);
            // The group modifier under an unknown group id is dropped, so only the sauce from the
            // known group remains.
            Assert.Equal("Перечный соус", order.Items[1].Modifiers.Single().Product.Name);
            // The discount card adds exactly one discount to the order, of type "Скидка 10%".
            Assert.Equal("Скидка 10%", order.Discounts.Single().DiscountType.Name);
            Assert.Equal(order.Id, front.Data.Reserves[0].OrderId);
        }

        [Fact]
        public void SendOrderKeepsAnOrderWithAnUnknownCardAndDeletesOneThatCannotBeSubmitted()
        {
            // An unknown card leaves the order without discounts instead of failing the command.
            Run("sendOrder", new { table = Table(1), customer = "Гость", discount_card = "0000", items = new[] { new { id = Product(1), amount = 1 } } });
            Assert.Empty(front.Data.Orders.Single().Discounts);

            // Adding Product(3) to an existing order fails, but the order keeps its status and its
            // single item.
            var kept = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "sendOrder", data = JObject.FromObject(new { id = front.Data.Orders[0].Id, items = new[] { new { id = Product(3), amount = 1 } } }) });
            Assert.False(kept.success);
            Assert.Equal((OrderStatus.New, 1), (front.Data.Orders[0].Status, front.Data.Orders[0].Items.Count));

            // A new order that cannot be submitted is still created, then marked Deleted, and the
            // failure message starts with a fixed prefix.
            var failed = plugin.HandleAction(new RequestAction { id = Guid.NewGuid(), action = "sendOrder", data = JObject.FromObject(new { table = Table(2), items = new[] { new { id = Product(3), amount = 1 } } }) });
            Assert.False(failed.success);
            Assert.StartsWith("Невозможно создать заказ", failed.error_message);
            Assert.Equal(OrderStatus.Deleted, front.Data.Orders[1].Status);
        }
    }
}
