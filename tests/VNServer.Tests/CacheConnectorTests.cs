/*
 * Checks CacheConnector against a SQLite cache database built from VNSrv.sql. Covered areas are
 * devices, export preparation, credential messages and their list placement, pending gateway
 * update data, upstream messages and resets. Tests call the connector in the order its workflow
 * needs. For example, job items are prepared into direct change requests before messages are
 * added, attached to list items and finally logged. Results are checked through the connector and
 * by raw SQL on data and log tables.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.VNCacheConnector.Connector;
using Xunit;

namespace VNServer.Tests
{
    public class CacheConnectorTests
    {
        private const int GatewayPhi = 100;
        private static readonly LockingSystem System1 = new LockingSystem { Id = 1, Extension = 0 };
        private static readonly LockingSystem System2 = new LockingSystem { Id = 2, Extension = 0 };

        private readonly string _path;
        private readonly CacheConnector _connector;

        /// <summary>
        /// A fresh cache database made from VNSrv.sql, with a gateway, two locks and a transponder in locking system 1
        /// and a gateway in locking system 2.
        /// </summary>
        public CacheConnectorTests()
        {
            // xUnit creates a new instance per test, so each test gets its own database file with
            // the same five devices.
            _path = TestFiles.CreateDatabase(TestFiles.TempPath(".svd"), "src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql");
            _connector = new CacheConnector(_path);

            _connector.SaveLockingSystemDevice(Device(System1, 50, DeviceType.Gateway, GatewayPhi, true), false);
            _connector.SaveLockingSystemDevice(Device(System1, 11, DeviceType.Lock, 1011, false), true);
            _connector.SaveLockingSystemDevice(Device(System1, 12, DeviceType.CardLock, 1012, false), true);
            _connector.SaveLockingSystemDevice(Device(System1, 7, DeviceType.Transponder, 5007, false), false);
            _connector.SaveLockingSystemDevice(Device(System2, 50, DeviceType.GatewayWithCharger, 200, true), false);
        }

        private static LockingSystemDevice Device(LockingSystem lockingSystem, int id, DeviceType type, int phi, bool isGateway)
        {
            return new LockingSystemDevice { LockingSystem = lockingSystem, Id = id, Type = type, State = DeviceState.Programmed, Phi = phi, PhiExtension = 0, Dataset = 1, IsGateway = isGateway };
        }

        /// <summary>
        /// Runs raw SQL on the same file for tables the connector has no reader for. The result is
        /// compared as a long count or a string.
        /// </summary>
        private object Execute(string sql)
        {
            return TestFiles.Execute(_path, sql);
        }

        /// <summary>
        /// Job 1 for the gateway: credential 7 set on locks 11 and 12, reset on lock 13; credential 9 deactivated.
        /// </summary>
        private void AddAndPrepareExportJob()
        {
            var job = new ExportJob { LockingSystem = System1, Id = 1, GatewayPhi = GatewayPhi, State = ExportJobState.Exported };
            _connector.AddExportJobs(new[] { job });
            _connector.AddExportJobItems(new[]
                {
                    new ExportJobItem { Id = 21, ExportJob = job, LockId = 12, CredentialId = 7, Action = ExportJobItemAction.Set },
                    new ExportJobItem { Id = 22, ExportJob = job, LockId = 11, CredentialId = 7, Action = ExportJobItemAction.Set },
                    new ExportJobItem { Id = 23, ExportJob = job, LockId = 13, CredentialId = 7, Action = ExportJobItemAction.Reset },
                    new ExportJobItem { Id = 24, ExportJob = job, LockId = 11, CredentialId = 9, Action = ExportJobItemAction.Deactivate, CredentialGeneration = 1 }
                });
            // Builds requests from the job items, marks those items prepared, then links related
            // requests. Linking needs both the set and the reset request to exist.
            _connector.PrepareDirectChangeRequests();
            _connector.MarkExportJobItemsAsPrepared();
            _connector.LinkRelatedDirectChangeRequestItems();
        }

        [Fact]
        public void Devices_VersionAndCompaction()
        {
            Assert.Equal("4.06", _connector.GetDatabaseVersion());
            // Both gateways come back regardless of locking system, here 100 then 200. GetAllLocks
            // with null takes locks and card locks but not gateways or the transponder.
            Assert.Equal(new[] { GatewayPhi, 200 }, _connector.GetAllGateways().Select(gateway => gateway.Phi));
            Assert.Equal(DeviceType.GatewayWithCharger, _connector.GetAllGateways(System2).Single().Type);
            Assert.Equal(new[] { 11, 12 }, _connector.GetAllLocks(null, false).Select(device => device.Id));
            Assert.Equal(5007, _connector.GetCredentialDevice(System1, 7).Phi);
            Assert.Null(_connector.GetCredentialDevice(System1, 11));

            // The first delete goes by phi 1011 and extension 0. The second names id 50 with lock
            // types and so leaves the gateway. Only the call with gateway types removes it.
            _connector.DeleteLockingSystemDevice(1011, 0, 1);
            _connector.DeleteLockingSystemDevice(System1, 50, DeviceType.Lock, DeviceType.CardLock);
            Assert.Null(_connector.GetDevice(1011, 0));
            Assert.True(_connector.GetDevice(GatewayPhi, 0).IsGateway);
            _connector.DeleteLockingSystemDevice(System1, 50, DeviceType.Gateway, DeviceType.GatewayWithCharger);
            Assert.Null(_connector.GetDevice(GatewayPhi, 0));

            _connector.CompactDatabase(5);
            // Five devices were saved and two deleted, so three rows survive compaction.
            Assert.Equal(3L, Execute("SELECT COUNT(*) FROM Devices"));
        }

        [Fact]
        public void ExportPreparation_GroupsItemsPerGatewayCredentialAndAction_AndLinksSetToReset()
        {
            AddAndPrepareExportJob();

            // Items 21 and 22 set credential 7 at one gateway and merge into one request. Item
            // 23's reset becomes a second request. The deactivation of credential 9 makes none,
            // giving 2.
            Assert.Equal(2, _connector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages());
            var items = _connector.GetDirectChangeRequestItemsNotHavingCredentialMessages().ToList();
            // The reset request comes first. The set request's lock ids come out sorted, 11 then
            // 12, though item 21 names lock 12. The link runs from the set request to the reset
            // request only.
            Assert.Equal(new[] { ExportJobItemAction.Reset, ExportJobItemAction.Set }, items.Select(item => item.Action));
            Assert.Equal(new[] { 23 }, items[0].OrderIds);
            Assert.Equal(new[] { 21, 22 }, items[1].OrderIds);
            Assert.Equal(new[] { 11, 12 }, items[1].LockIds);
            Assert.Equal(5007, items[1].CredentialPhi);
            Assert.Equal(items[0].Id, items[1].LinkedChangeRequestItemId);
            Assert.Null(items[0].LinkedChangeRequestItemId);
            // The deactivation yields a notification instead, returned for phi 0 and for gateway
            // 100 but not for 200. Its item had CredentialGeneration 1, and the notification
            // reports IsG1.
            Assert.Equal(new[] { 9 }, _connector.GetCredentialDeactivationNotifications(0).Select(notification => notification.CredentialId));
            Assert.True(_connector.GetCredentialDeactivationNotifications(GatewayPhi).Single().IsG1);
            Assert.Empty(_connector.GetCredentialDeactivationNotifications(200));

            // Prepared items are not taken again; a new item joins the item still without messages.
            _connector.AddExportJobItems(new[] { new ExportJobItem { Id = 25, ExportJob = new ExportJob { Id = 1 }, LockId = 14, CredentialId = 7, Action = ExportJobItemAction.Set } });
            _connector.PrepareDirectChangeRequests();
            // Item 25 refers to job 1 through an ExportJob holding only its id, yet still joins
            // the existing set request.
            Assert.Equal(new[] { 21, 22, 25 }, _connector.GetDirectChangeRequestItem(items[1].Id).OrderIds);
            Assert.Equal(2, _connector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages());

            _connector.MarkAllDirectChangeRequestItemsAsHavingCredentialMessages();
            Assert.Equal(0, _connector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages());
        }

        [Fact]
        public void CredentialMessages_AreSentAttachedAcknowledgedAndLogged()
        {
            AddAndPrepareExportJob();
            var setItem = _connector.GetDirectChangeRequestItemsNotHavingCredentialMessages().Last();
            _connector.SaveCredentialTimeConfigurationSet(new CredentialTimeConfiguration { Id = 31, LockingSystem = System1, CredentialId = 7, ValidFrom = new DateTime(2024, 1, 2), ValidTo = new DateTime(2025, 1, 2) });
            Assert.Equal(new DateTime(2024, 1, 2), _connector.GetCredentialTimeConfigurationSetsNotHavingCredentialMessages().Single().ValidFrom);
            // Both messages belong to the set request. AA01 is also tied to time configuration 31;
            // AA02 to none.
            _connector.AddCredentialMessage(GatewayPhi, setItem.Id, 31, 7, "AA01", 0);
            _connector.AddCredentialMessage(GatewayPhi, setItem.Id, null, 7, "AA02", 1);
            _connector.MarkAllCredentialTimeConfigurationSetsAsHavingCredentialMessages();
            Assert.Empty(_connector.GetCredentialTimeConfigurationSetsNotHavingCredentialMessages());

            var first = _connector.GetCredentialMessagesNotAttachedToCredentialDataList(GatewayPhi).First();
            Assert.Equal("AA01", first.Contents);
            Assert.Equal(1, _connector.GetNextMessageId(7, true));
            Assert.Equal(2, _connector.GetNextMessageId(7, false));
            // The list item records list object 3, message id 1, offset 64 and 32 bytes. Attaching
            // AA01 to it leaves only AA02 unattached.
            var itemId = _connector.AddCredentialDataListItem(new CredentialDataListItem { GatewayPhi = GatewayPhi, DeviceClass = -1, ListObjectId = 3, CredentialId = 7, MessageId = 1, Offset = 64, Bytes = 32 });
            _connector.AttachCredentialMessageToCredentialDataList(first.Id, itemId);
            Assert.Equal("AA02", _connector.GetCredentialMessagesNotAttachedToCredentialDataList(GatewayPhi).Single().Contents);
            Assert.Equal(64, _connector.GetCredentialDataListItems(GatewayPhi).Single().Offset);
            var info = _connector.GetInfoForLatestCredentialMessagesAttachedToCredentialDataList().Single();
            Assert.Equal(new[] { GatewayPhi, 1, 7 }, new[] { info.GatewayPhi, info.ExportJobId, info.CredentialId });

            // The gateway acknowledges list object 3, credential 7, message 1.
            Assert.Null(_connector.GetCredentialDataListItemId(GatewayPhi, 3, 7, 2));
            // The lookup matches gateway, list object, credential and message id. Message 2 finds
            // nothing.
            Assert.Equal(itemId, _connector.GetCredentialDataListItemId(GatewayPhi, 3, 7, 1));
            Assert.Equal(31, _connector.GetCredentialMessages(itemId).Single().TimeConfigurationId);
            // Removes the list item and copies AA01 into x_sorted_List_Log under its list object
            // and message id. Afterwards configuration 31 has nothing pending, while the set
            // request still reports a pending message with AA02 unattached.
            _connector.LogAndDeleteCredentialMessages(itemId);
            Assert.Empty(_connector.GetCredentialDataListItems(GatewayPhi));
            Assert.Equal("AA01", Execute("SELECT Contents FROM x_sorted_List_Log WHERE ListObjectId = 3 AND MessageId = 1"));
            Assert.False(_connector.IsTimeConfigurationCredentialMessagePending(GatewayPhi, 31));
            Assert.True(_connector.IsChangeRequestCredentialMessagePending(GatewayPhi, setItem.Id));

            _connector.MarkDirectChangeRequestItemAsAcknowledged(setItem.Id);
            _connector.MarkCredentialTimeConfigurationSetAsAcknowledged(31);
            Assert.Equal(7, _connector.GetCredentialTimeConfigurationSet(31).CredentialId);
            // Each acknowledgement sets IsAcknowledged to 1, so the two flags sum to 2. The
            // configuration subquery yields one value because only configuration 31 exists.
            Assert.Equal(2L, Execute("SELECT (SELECT IsAcknowledged FROM DirectChangeRequestItems WHERE Id = " + setItem.Id + ") + (SELECT IsAcknowledged FROM CredentialTimeConfigurations)"));
        }

        [Fact]
        public void PendingGatewayUpdateData_IsKeptUntilDeleted()
        {
            // Data is kept per gateway phi. None exists at first, 0102 is stored for gateway 100
            // only, and none remains after the delete. x_VN_Buffer_Log still holds one row.
            Assert.Null(_connector.GetPendingGatewayUpdateData(GatewayPhi));
            _connector.AddPendingGatewayUpdateData(GatewayPhi, "0102");
            Assert.Equal("0102", _connector.GetPendingGatewayUpdateData(GatewayPhi));
            Assert.Null(_connector.GetPendingGatewayUpdateData(200));
            _connector.DeletePendingGatewayUpdateData(GatewayPhi);
            Assert.Null(_connector.GetPendingGatewayUpdateData(GatewayPhi));
            Assert.Equal(1L, Execute("SELECT COUNT(*) FROM x_VN_Buffer_Log"));
        }

        [Fact]
        public void UpstreamMessages_AreTypedByPriorityAndOpCode()
        {
            // The first four messages come from gateway 100 and the last from gateway 200. The
            // loop index goes in as the second argument.
            var rawData = new[] { "060205", "05E803", "0A3412", "1A3412", "0A0000" };
            for (var i = 0; i < rawData.Length; i++)
            {
                _connector.AddGatewayUpstreamMessage(new GatewayUpstreamMessage { GatewayPhi = i < 4 ? GatewayPhi : 200, CredentialId = 7, LockId = 11, RawData = rawData[i] }, i);
            }
            _connector.LogGatewayUpstreamMessages();

            // Expected values trace from the hex: 060205 gives message id 5, and 05E803 gives
            // credential 1000, that is 0x03E8 read low byte first.
            Assert.Equal(5, _connector.GetCredentialDataTransferAcknowledgeMessages().Single().CredentialDataMessageId);
            Assert.Equal(1000, _connector.GetCredentialDeactivationMessages().Single().DeactivatedCredentialId);
            // Only 0A3412 and 1A3412 count for lock 11 in system 1, as 0A0000 came through system
            // 2's gateway. Both read data 0x1234 from bytes 34 12. Their first bytes differ by
            // 0x10, and only 1A sets the battery warning.
            var basicStates = _connector.GetLockBasicStateMessagesHistory(System1, 11).ToList();
            Assert.Equal(new[] { false, true }, basicStates.Select(message => message.BatteryWarning));
            Assert.Equal(0x1234, basicStates[1].Data);

            _connector.DeleteCredentialDataTransferAcknowledgeMessages();
            _connector.DeleteCredentialDeactivationMessages();
            // Deleting acknowledgements and deactivations leaves the three basic states. The final
            // delete empties the history, yet the log keeps all five rows.
            Assert.Equal(3L, Execute("SELECT COUNT(*) FROM GatewayUpstreamMessages"));
            _connector.DeleteGatewayUpstreamMessages();
            Assert.Empty(_connector.GetLockBasicStateMessagesHistory(System1, 11));
            Assert.Equal(5L, Execute("SELECT COUNT(*) FROM x_VN_TD_Messages_Log"));
        }

        [Fact]
        public void Resets_StandaloneRebuildsTheExport_ServiceKeepsMessagesToSendAgain()
        {
            AddAndPrepareExportJob();
            var setItem = _connector.GetDirectChangeRequestItemsNotHavingCredentialMessages().Last();
            _connector.AddCredentialMessage(GatewayPhi, setItem.Id, null, 7, "AA01", 0);
            _connector.MarkAllDirectChangeRequestItemsAsHavingCredentialMessages();
            var message = _connector.GetCredentialMessagesNotAttachedToCredentialDataList(GatewayPhi).Single();
            _connector.AttachCredentialMessageToCredentialDataList(message.Id, _connector.AddCredentialDataListItem(new CredentialDataListItem { GatewayPhi = GatewayPhi, ListObjectId = 3, CredentialId = 7, MessageId = 1 }));
            _connector.AddPendingGatewayUpdateData(GatewayPhi, "0102");

            // Reset removes devices, list items and pending data but keeps the message, now
            // unattached because its list item is gone.
            _connector.Reset();
            Assert.Empty(_connector.GetAllGateways());
            Assert.Empty(_connector.GetCredentialDataListItems(GatewayPhi));
            Assert.Null(_connector.GetPendingGatewayUpdateData(GatewayPhi));
            Assert.Equal(message.Id, _connector.GetCredentialMessagesNotAttachedToCredentialDataList(GatewayPhi).Single().Id);

            // The standalone reset also drops the message. Preparing again rebuilds both requests
            // even though the job items had been marked prepared.
            _connector.ResetForStandaloneDebugMode();
            Assert.Empty(_connector.GetCredentialMessagesNotAttachedToCredentialDataList(GatewayPhi));
            Assert.Equal(0, _connector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages());
            _connector.PrepareDirectChangeRequests();
            Assert.Equal(2, _connector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages());
        }
    }
}
