/*
 * Runs cloud sync end to end against a local stub server script that each test starts on a free
 * port: enrolment with a one-time code, pushing the outbox, and a push refused because of a bad
 * token. Each test opens a TestData scope and then the stub, and disposes both when it ends. Enrol
 * points the saved settings at the stub and enrols with a code from IssueCode. Summary reads the
 * stub's admin counters, so the tests can compare what the server received with the local
 * SyncRepository statistics. Async calls are waited on with .Result because the tests are
 * synchronous.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class CloudSyncTests
    {
        /// <summary>
        /// One serializer parses every JSON reply from the stub: nested objects come back as
        /// dictionaries and arrays as lists, which the callers cast to IList.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// A wrong code must leave the device unenrolled. A code freshly issued by the stub must
        /// store a device token that is not readable as plain text in the secrets file, and the
        /// foundation report must show the transport enabled and the stub's URL.
        /// </summary>
        [Fact]
        public void Enrolment_RefusesWrongCode_AndStoresTokenForGoodCode()
        {
            using var data = new TestData();
            using var server = new StubProcess("stubs/cloud-sync/sync_server.py", "--port 0");
            var settings = new CloudSyncSettingsService();
            // The settings are saved before the service is created and before any enrolment call,
            // so enrolment goes to the stub's address.
            settings.Save(new CloudSyncSettings { Enabled = true, ServiceUrl = "http://127.0.0.1:" + server.Address });
            var service = new CloudSyncService();

            CloudEnrollmentResult wrong = service.EnrollAsync("WRONG-CODE").Result;
            Assert.False(wrong.Enrolled);
            Assert.False(settings.IsEnrolled());

            CloudEnrollmentResult good = service.EnrollAsync(IssueCode(server)).Result;
            Assert.True(good.Enrolled, good.Message);
            Assert.True(settings.IsEnrolled());
            string token = settings.LoadSecrets().DeviceToken;
            // The secrets file is read as raw bytes and decoded as UTF-8, so the assertion fails
            // if the token sits in the file as plain text.
            Assert.DoesNotContain(token, Encoding.UTF8.GetString(File.ReadAllBytes(AppPaths.CloudSyncSecretsPath)));
            string report = File.ReadAllText(new NetworkIdentityService().WriteFoundationReport());
            Assert.Contains("Transport=ENABLED", report);
            Assert.Contains("Service=http://127.0.0.1:" + server.Address, report);
        }

        /// <summary>
        /// Tracks counts over three runs: the first push sends every pending outbox entry, the
        /// second still counts as performed but pushes nothing, and a single card sale then adds
        /// entries that only the third run sends.
        /// </summary>
        [Fact]
        public void SyncNow_SendsSnapshotAndOutboxOnce_ThenOnlyTheNextSale()
        {
            using var data = new TestData();
            using var server = new StubProcess("stubs/cloud-sync/sync_server.py", "--port 0");
            CloudSyncService service = Enrol(server);
            long productId = DashboardTests.NewProduct("20001", 10m, 20m);
            // This is read after the product is created, and the test needs at least one pending
            // entry before the first run.
            int pending = new SyncRepository().GetStats().Pending;
            Assert.True(pending > 0);

            SyncRunResult first = service.RunOnceAsync(CancellationToken.None).Result;
            Assert.True(first.Performed, first.Message);
            Assert.Equal(pending, first.Pushed);
            Assert.Equal(0, new SyncRepository().GetStats().Pending);
            Assert.Equal(pending, new SyncRepository().GetStats().Sent);

            SyncRunResult second = service.RunOnceAsync(CancellationToken.None).Result;
            Assert.True(second.Performed, second.Message);
            Assert.Equal(0, second.Pushed);
            Dictionary<string, object> summary = Summary(server);
            Assert.Equal(pending, (int)summary["events"]);
            // Two performed runs gave two snapshots, so a snapshot goes with each run even when no
            // events are pushed, while the event total stays at the first run's count.
            Assert.Equal(2, (int)summary["snapshots"]);
            Assert.NotNull(new NetworkIdentityService().GetSnapshot().LastPushAtUtc);

            new SaleRepository().PostSale(new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "20001", ProductName = "Товар", UnitName = "шт", Quantity = 1, UnitPrice = 20m } },
                Payments = new List<Payment> { new Payment { PaymentType = "Card", Amount = 20m } }
            }, 1, false, false);
            SyncRunResult third = service.RunOnceAsync(CancellationToken.None).Result;
            Assert.True(third.Pushed > 0, third.Message);
            Dictionary<string, object> after = Summary(server);
            // The server's event total is cumulative: for example, 3 entries pending at first plus
            // 2 from the sale gives 5.
            Assert.Equal(pending + third.Pushed, (int)after["events"]);
            // The first device in the summary is the enrolled one, and its lastDaily object
            // carries the day's totals; SalesTotal must equal the single card sale of 20.
            var daily = (Dictionary<string, object>)((Dictionary<string, object>)((System.Collections.IList)after["devices"])[0])["lastDaily"];
            Assert.Equal(20m, System.Convert.ToDecimal(daily["SalesTotal"]));
            Assert.Equal(0, new SyncRepository().GetStats().Pending);
        }

        /// <summary>
        /// A token the stub does not accept must fail the push with 401: nothing is marked sent,
        /// the error lands in the identity snapshot and is tagged in the sync log, and the server
        /// counts no events.
        /// </summary>
        [Fact]
        public void SyncNow_WithRefusedToken_LeavesOutboxPendingAndLogsError()
        {
            using var data = new TestData();
            using var server = new StubProcess("stubs/cloud-sync/sync_server.py", "--port 0");
            CloudSyncService service = Enrol(server);
            // Replaces the token stored by enrolment with one the stub never issued.
            new CloudSyncSettingsService().SaveSecrets(new CloudSyncSecrets { DeviceToken = "revoked-token" });
            DashboardTests.NewProduct("20001", 10m, 20m);
            int pending = new SyncRepository().GetStats().Pending;

            SyncRunResult result = service.RunOnceAsync(CancellationToken.None).Result;

            Assert.False(result.Performed);
            Assert.Equal(pending, new SyncRepository().GetStats().Pending);
            Assert.Contains("401", new NetworkIdentityService().GetSnapshot().LastError);
            Assert.Contains("[push-error]", File.ReadAllText(AppPaths.NetworkSyncLogPath));
            Assert.Equal(0, (int)Summary(server)["events"]);
        }

        /// <summary>
        /// Enables sync against the stub, enrols with a freshly issued code, fails the test at once
        /// if enrolment is refused, and returns that same service for later runs.
        /// </summary>
        private static CloudSyncService Enrol(StubProcess server)
        {
            new CloudSyncSettingsService().Save(new CloudSyncSettings { Enabled = true, ServiceUrl = "http://127.0.0.1:" + server.Address });
            var service = new CloudSyncService();
            Assert.True(service.EnrollAsync(IssueCode(server)).Result.Enrolled);
            return service;
        }

        /// <summary>
        /// Asks the stub's admin endpoint for a new enrolment code, sending an empty JSON object as
        /// the body, and returns the enrollmentCode field of the reply.
        /// </summary>
        private static string IssueCode(StubProcess server)
        {
            using var client = new HttpClient();
            string body = client.PostAsync("http://127.0.0.1:" + server.Address + "/v1/admin/enrollment-codes", new StringContent("{}")).Result
                .Content.ReadAsStringAsync().Result;
            return (string)Json.Deserialize<Dictionary<string, object>>(body)["enrollmentCode"];
        }

        /// <summary>
        /// Returns the stub's admin summary as a dictionary; the tests read its events, snapshots
        /// and devices fields.
        /// </summary>
        private static Dictionary<string, object> Summary(StubProcess server)
        {
            using var client = new HttpClient();
            return Json.Deserialize<Dictionary<string, object>>(client.GetStringAsync("http://127.0.0.1:" + server.Address + "/v1/admin/summary").Result);
        }
    }
}
