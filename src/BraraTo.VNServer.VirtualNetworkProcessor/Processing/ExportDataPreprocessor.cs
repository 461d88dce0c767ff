/*
 * Copies newly exported jobs and their items from the locking system manager into the cache, then
 * turns cached direct change request items and credential time configuration sets into credential
 * messages stored per gateway. PreprocessNewExportJobs drives the sequence: fetch jobs and time
 * configurations (skipped when standalone), prepare the cached items, then build the messages.
 * BuildCredentialMessages groups consecutive items into change requests, pairs each with its
 * credential's time configuration, and calls BuildCredentialData, which picks the target gateways
 * and hands off to BuildCredentialDataInternal for data creation and message storage. During one
 * build run the instance keeps gateway infos per locking system, a cache of data portions, a
 * running message sequence number and an error counter, all reset when the next run starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BraraTo.DeviceStack;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.SVStackConnector.Connector;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.VirtualNetworkProcessor.Processing
{
    /// <summary>
    /// Class to read export jobs, from ELocking and TempCache
    /// </summary>
    public class ExportDataPreprocessor : IExportDataPreprocessor
    {
        /// <summary>
        /// Number of failed credential builds tolerated in one BuildCredentialMessages run; the
        /// check is ++count &gt; 15, so the sixteenth failure ends the run with an
        /// ApplicationException.
        /// </summary>
        private const int MaximumChangeRequestMessageErrors = 15;

        private readonly ILockSysMgrConnector _lockSysMgrConnector;
        private readonly ICacheConnector _cacheConnector;
        private readonly IStackConnector _stackConnector;
        /// <summary>
        /// Lock IDs that each gateway PHI is restricted to, keyed by gateway PHI; a gateway missing
        /// from the map accepts every lock ID. FetchNewExportJobs uses it to drop Set items.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _assignedLockIDsPerGatewayPhi = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Gateway PHIs and EAP-size flags keyed by "Id,Extension" of the locking system, so the
        /// stack is asked about each gateway once per run; cleared at the start of
        /// BuildCredentialMessages.
        /// </summary>
        private readonly Dictionary<string, List<GatewayInfo>> _gatewayInfos = new Dictionary<string, List<GatewayInfo>>();

        /// <summary>
        /// Both counters are reset to zero at the start of BuildCredentialMessages.
        /// </summary>
        private int _changeRequestMessageErrors;
        /// <summary>
        /// Passed to every AddCredentialMessage call and incremented once per stored message,
        /// giving all messages of a run a single increasing order.
        /// </summary>
        private int _messageSequenceNumber;

        public ExportDataPreprocessor(ILockSysMgrConnector lockSysMgrConnector, ICacheConnector cacheConnector,
            IStackConnector stackConnector)
        {
            this._lockSysMgrConnector = lockSysMgrConnector;
            this._cacheConnector = cacheConnector;
            this._stackConnector = stackConnector;
            // The lock filter is read once here and this instance keeps using that dictionary for
            // every fetch.
            this._assignedLockIDsPerGatewayPhi = Infrastructure.GetBelongingLocksPerGateway();
        }

        /// <summary>
        /// Returns the distinct gateway PHIs that received newly fetched export jobs, or an empty
        /// list when running standalone. The steps must run in this order because each one reads
        /// what the previous one wrote to the cache.
        /// </summary>
        public IEnumerable<int> PreprocessNewExportJobs()
        {
            Infrastructure.LogGatewayLockFilters();

            var logger = Infrastructure.Logger.GetLogger();

            logger.Write(KnownMessage.PreprocessExportDataStarted);

            // Standalone mode never contacts the locking system manager and only processes what is
            // already cached.
            var result = SVStack.IsRunningStandalone ? new List<int>() : FetchNewExportJobs();
            if (!SVStack.IsRunningStandalone)
                FetchCredentialTimeConfigurationSets();
            // Must run before BuildCredentialMessages, which reads the direct change request items
            // produced here.
            PrepareNewCachedExportJobItems();
            BuildCredentialMessages();

            logger.Write(KnownMessage.PreprocessExportDataSucceeded);

            return result;
        }

        /// <summary>
        /// Lazily turns an ordered stream of items into one DirectChangeRequest per run of
        /// consecutive items that share GatewayPhi and CredentialId. Matching items that are not
        /// adjacent produce separate requests. Within a group the last Set item's LockIds and the
        /// last Reset item's LockIds win, since they are assigned, not merged. Example: (gw 5, cred
        /// 7, Set [1,2]), (gw 5, cred 7, Reset [3]), (gw 6, cred 7, Set [4]) yields gw 5 with set
        /// [1,2] and reset [3], then gw 6 with set [4] and reset []. itemProcessed fires as the
        /// caller's loop consumes each item.
        /// </summary>
        private static IEnumerable<DirectChangeRequest> GetChangeRequestsFromChangeRequestItems(IEnumerable<DirectChangeRequestItem> changeRequestItems, Action itemProcessed)
        {
            DirectChangeRequestItem changeRequestItem = null;
            var lockIdsToSet = new int[0];
            var lockIdsToReset = new int[0];

            foreach (var item in changeRequestItems)
            {
                // The first item has no earlier group to flush.
                if (changeRequestItem != null)
                {
                    if (changeRequestItem.GatewayPhi != item.GatewayPhi || changeRequestItem.CredentialId != item.CredentialId)
                    {
                        // Flushes the finished group before the current item is applied, so the
                        // new item's lock IDs go only to the new group.
                        yield return BuildDirectChangeRequest(changeRequestItem, lockIdsToSet, lockIdsToReset);

                        // Cleared so the next group does not inherit the previous group's lock
                        // IDs.
                        lockIdsToSet = new int[0];
                        lockIdsToReset = new int[0];
                    }
                }

                // Items with any other action add no lock IDs but still become the group's
                // representative and count toward progress.
                switch (item.Action)
                {
                    case ExportJobItemAction.Set:
                        lockIdsToSet = item.LockIds;
                        break;
                    case ExportJobItemAction.Reset:
                        lockIdsToReset = item.LockIds;
                        break;
                }

                if (itemProcessed != null) itemProcessed();

                // The last item of a group supplies Id, ExportJobId and the credential fields of
                // the flushed request.
                changeRequestItem = item;
            }

            // Flushes the final group; an empty input yields no requests.
            if (changeRequestItem != null)
                yield return BuildDirectChangeRequest(changeRequestItem, lockIdsToSet, lockIdsToReset);
        }

        /// <summary>
        /// Copies the identifying fields from one item and turns the lock ID sequences into arrays,
        /// which CredentialDataKey later compares by content.
        /// </summary>
        private static DirectChangeRequest BuildDirectChangeRequest(DirectChangeRequestItem representativeItem, IEnumerable<int> lockIdsToSet, IEnumerable<int> lockIdsToReset)
        {
            return new DirectChangeRequest
                {
                    Id = representativeItem.Id,
                    ExportJobId = representativeItem.ExportJobId,
                    GatewayPhi = representativeItem.GatewayPhi,
                    LockingSystem = representativeItem.LockingSystem,
                    CredentialId = representativeItem.CredentialId,
                    CredentialPhi = representativeItem.CredentialPhi,
                    CredentialPhiExtension = representativeItem.CredentialPhiExtension,
                    CredentialDataset = representativeItem.CredentialDataset,
                    LockIdsToSet = lockIdsToSet.ToArray(),
                    LockIdsToReset = lockIdsToReset.ToArray()
                };
        }

        /// <summary>
        /// Runs two passes. First, every change request grouped from cached items is built together
        /// with the time configuration for the same locking system and credential, if one is
        /// pending. Second, each pending time configuration that had no change request is built on
        /// its own. Each cache set is marked only after its pass, so items are not picked up again
        /// by the next run.
        /// </summary>
        private void BuildCredentialMessages()
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(KnownMessage.BuildDirectChangeRequestMessagesStarted);

            _gatewayInfos.Clear();
            // The data-portion cache lives only for this run, so identical inputs within it reach
            // the stack only once.
            var credentialDataContext = new BuildCredentialDataContext();

            // Used only for progress output.
            var total = _cacheConnector.GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages();
            var current = 0;

            _changeRequestMessageErrors = 0;
            _messageSequenceNumber = 0;

            // ToDictionary throws on duplicate keys, so at most one pending time configuration may
            // exist per locking system and credential.
            var timeConfigsToBeDone = _cacheConnector.GetCredentialTimeConfigurationSetsNotHavingCredentialMessages().ToDictionary(timeConfiguration => new CredentialKey
                {
                    LockingSystemId = timeConfiguration.LockingSystem.Id,
                    LockingSystemExtension = timeConfiguration.LockingSystem.Extension,
                    CredentialId = timeConfiguration.CredentialId
                });
            // Logs at the first item, every tenth and the last, and checks for abort only at those
            // points; with total 25 that is items 1, 10, 20 and 25. An abort thrown during
            // enumeration leaves the loop before anything is marked.
            var changeRequestItemsToBePrepared = GetChangeRequestsFromChangeRequestItems(_cacheConnector.GetDirectChangeRequestItemsNotHavingCredentialMessages(), () =>
                {
                    current++;
                    if (current == 1 || current%10 == 0 || current == total)
                    {
                        logger.Write(KnownMessage.BuildDirectChangeRequestMessagesProgressed, current, total);

                        if (_lockSysMgrConnector.IsCurrentCommandAborted)
                            throw new UserAbortException();
                    }
                });

            // Credentials whose time configuration was already combined with a change request, so
            // the second pass skips them.
            var credentialsPrepared = new HashSet<CredentialKey>();
            foreach (var changeRequest in changeRequestItemsToBePrepared)
            {
                var key = new CredentialKey
                {
                    LockingSystemId = changeRequest.LockingSystem.Id,
                    LockingSystemExtension = changeRequest.LockingSystem.Extension,
                    CredentialId = changeRequest.CredentialId
                };

                CredentialTimeConfiguration correspondingConfiguration;
                // With no match, correspondingConfiguration stays null and BuildCredentialData
                // substitutes a placeholder.
                if (timeConfigsToBeDone.TryGetValue(key, out correspondingConfiguration))
                    credentialsPrepared.Add(key);

                // Per-request failures are caught and counted inside BuildCredentialData; only the
                // error-limit exception comes out here.
                BuildCredentialData(changeRequest, correspondingConfiguration, credentialDataContext);
            }

            // Reached only after every change request was enumerated, so an abort or the error
            // limit leaves the items unmarked.
            _cacheConnector.MarkAllDirectChangeRequestItemsAsHavingCredentialMessages();

            foreach (var unpreparedCredential in timeConfigsToBeDone.Values)
            {
                var key = new CredentialKey
                {
                    LockingSystemId = unpreparedCredential.LockingSystem.Id,
                    LockingSystemExtension = unpreparedCredential.LockingSystem.Extension,
                    CredentialId = unpreparedCredential.CredentialId
                };
                if (credentialsPrepared.Contains(key))
                    continue;

                // BuildCredentialData already catches ordinary failures, so this catch sees what
                // escapes it, such as the error-limit ApplicationException, and logs it without
                // ending the loop.
                try
                {
                    BuildCredentialData(null, unpreparedCredential, credentialDataContext);
                }
                catch (Exception ex)
                {
                    logger.Write(MessageType.TraceMajor, "Could not prepare time configuration for (probably unknown) transponder {0} ({1})", unpreparedCredential.CredentialId, ex.Message);
                }
            }

            _cacheConnector.MarkAllCredentialTimeConfigurationSetsAsHavingCredentialMessages();

            logger.Write(KnownMessage.BuildDirectChangeRequestMessagesSucceeded);
        }

        /// <summary>
        /// Either argument may be null and is replaced by a placeholder. The change request's
        /// locking system and credential take precedence over the time configuration's when both
        /// are given. With a gateway PHI from the change request, messages go to that gateway only.
        /// Otherwise they go to every gateway of the locking system without the EAP-size flag, and
        /// flagged gateways get nothing. Every exception is logged and counted, and once the count
        /// exceeds the limit it is rethrown as an ApplicationException.
        /// </summary>
        private void BuildCredentialData(DirectChangeRequest changeRequest, CredentialTimeConfiguration credentialTimeConfiguration, BuildCredentialDataContext dataContext)
        {
            var logger = Infrastructure.Logger.GetLogger();

            try
            {
                LockingSystem lockingSystem = null;
                var credentialId = 0;
                int specifiedGatewayPhi = 0;

                if (credentialTimeConfiguration != null)
                {
                    lockingSystem = credentialTimeConfiguration.LockingSystem;
                    credentialId = credentialTimeConfiguration.CredentialId;
                }
                else
                    credentialTimeConfiguration = new CredentialTimeConfiguration
                    {
                        Id = 0,
                        LockingSystem = null,
                        CredentialId = 0,
                        G1CredentialId = -1,
                        TimezoneGroupG1 = -1,
                        TimezoneGroupG2 = -1,
                        ValidFrom = DateTime.MinValue,
                        ValidTo = DateTime.MinValue,
                        ExpirationDeltaHours = -1,
                    };

                if (changeRequest != null)
                {
                    lockingSystem = changeRequest.LockingSystem;
                    credentialId = changeRequest.CredentialId;
                    specifiedGatewayPhi = changeRequest.GatewayPhi;
                }
                else
                    changeRequest = new DirectChangeRequest
                    {
                        Id = 0,
                        LockingSystem = null,
                        CredentialId = 0,
                        CredentialPhi = 0,
                        CredentialPhiExtension = 0,
                        CredentialDataset = 0,
                        LockIdsToSet = new int[0],
                        LockIdsToReset = new int[0],
                    };


                var credential = _cacheConnector.GetCredentialDevice(lockingSystem, credentialId);
                // The field dump runs only at detailed trace level, avoiding string building
                // otherwise.
                if (Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed)
                {
                    logger.Write(MessageType.TraceDetailed, "LockingSystemDevice: SID={0}, ExtSID={1}, ID={2}, Type={3}, State={4}, Phi={5}, PhiExtension={6}, Dataset={7}, IsGateway={8}, ProfileRelease={9}, IsCredential={10}",
                        credential.LockingSystem.Id, credential.LockingSystem.Extension, credential.Id, credential.Type, credential.State, credential.Phi, credential.PhiExtension, credential.Dataset, credential.IsGateway, credential.ProfileRelease, credential.IsCredential);
                    logger.Write(MessageType.TraceDetailed, "ChangeRequest: ID={0}, CredentialID={1}, CredentialPhi={2}, CredentialPhiExtension={3}, CredentialDataset={4}",
                        changeRequest.Id, changeRequest.CredentialId, changeRequest.CredentialPhi, changeRequest.CredentialPhiExtension, changeRequest.CredentialDataset);
                    var lids = new StringBuilder();
                    lids.Append("ChangeRequest: LID to Set:");
                    foreach (var lid in changeRequest.LockIdsToSet)
                    {
                        lids.AppendFormat(" {0}", lid);
                    }
                    lids.Append(", LID to Reset:");
                    foreach (var lid in changeRequest.LockIdsToReset)
                    {
                        lids.AppendFormat(" {0}", lid);
                    }
                    logger.Write(MessageType.TraceDetailed, lids.ToString());
                    logger.Write(MessageType.TraceDetailed, "CredentialTimeConfiguration: ID={0}, CredentialID={1}, G1CredentialId={2}, TimezoneGroupG1={3}, TimezoneGroupG2={4}, ValidFrom={5}, ValidTo={6}, ExpirationDeltaHours={7}",
                        credentialTimeConfiguration.Id, credentialTimeConfiguration.CredentialId, credentialTimeConfiguration.G1CredentialId, credentialTimeConfiguration.TimezoneGroupG1, credentialTimeConfiguration.TimezoneGroupG2, credentialTimeConfiguration.ValidFrom, credentialTimeConfiguration.ValidTo, credentialTimeConfiguration.ExpirationDeltaHours);
                }

                // Formats the locking system's Id into the cache key, so a null locking system
                // throws here and is counted as an error below.
                var gatewayInfos = GetGatewayInfos(lockingSystem);
                if (gatewayInfos.Any() == false)
                {
                    throw new InvalidOperationException("Cannot retrieve any gatway device infos for the specified credental.");
                }

                if (specifiedGatewayPhi != 0)
                {
                    logger.Write(MessageType.TraceDetailed, "Getting gateway Info for specified PHI={0} ...", specifiedGatewayPhi);
                    // First throws if the requested PHI is not among the locking system's
                    // gateways; the catch below counts it as an error.
                    var gatewayInfo = gatewayInfos.First(x => x.Phi == specifiedGatewayPhi);
                    var gatewayPhis = new[] {gatewayInfo.Phi};
                    // The gateway's own EAP-size flag is passed so the data portions are built for
                    // that gateway.
                    BuildCredentialDataInternal(changeRequest, credentialTimeConfiguration, dataContext, credential, gatewayPhis, gatewayInfo.HasEapSizeBug);
                }
                else
                {
                    logger.Write(MessageType.TraceDetailed, "Getting gateway Infos for gateways without EAP-Size bug ...");
                    // A lazy query that is enumerated again by tracing and inside
                    // BuildCredentialDataInternal; the cached list does not change in between, so
                    // each pass sees the same PHIs.
                    var gatewayPhis = gatewayInfos.Where(x => x.HasEapSizeBug == false).Select(x => x.Phi);
                    if (Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed)
                    {
                        foreach (int gatewayPhi in gatewayPhis)
                        {
                            logger.Write(MessageType.TraceDetailed, "Building credental message ID={0} for gateway PHI={1} without EAP-Size bug", credential.Id, gatewayPhi);
                        }
                    }
                    // If every gateway is flagged, the PHI list is empty and data is still
                    // created, but no message is stored.
                    BuildCredentialDataInternal(changeRequest, credentialTimeConfiguration, dataContext, credential, gatewayPhis, false);

                    gatewayPhis = gatewayInfos.Where(x => x.HasEapSizeBug).Select(x => x.Phi);
                    if (gatewayPhis.Any())
                    {
                        logger.Write(MessageType.TraceWarning, "*** WARNING: Credental message will NOT be send for gateways with EAP-Size bug ***");
                        if (Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed)
                        {
                            foreach (int gatewayPhi in gatewayPhis)
                            {
                                logger.Write(MessageType.TraceDetailed, "*** Skip building credental message ID={0} for gateway PHI={1} with EAP-Size bug ***", credential.Id, gatewayPhi);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error, "Direct change request failed ({0}).", ex);

                // Example: the first 15 failures in a run are only logged; the sixteenth throws.
                if (++_changeRequestMessageErrors > MaximumChangeRequestMessageErrors)
                    throw new ApplicationException(string.Format("Direct change request error limit exceeded. Last error was: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Looks up a locking system's gateways once per run, asks the stack for each gateway's
        /// EAP-size flag, and caches the list under the "Id,Extension" key.
        /// </summary>
        private IEnumerable<GatewayInfo> GetGatewayInfos(LockingSystem lockingSystem)
        {
            var key = string.Format("{0},{1}", lockingSystem.Id, lockingSystem.Extension);
            if (_gatewayInfos.ContainsKey(key))
            {
                return _gatewayInfos[key];
            }

            var logger = Infrastructure.Logger.GetLogger();

            logger.Write(MessageType.TraceDetailed, "Adding GatewayInfos ...");
            var gatewayInfos = new List<GatewayInfo>();
            var gateways = _cacheConnector.GetAllGateways(lockingSystem);
            foreach (var gateway in gateways)
            {
                var hasEapSizeBug = _stackConnector.GatewayHasEapSizeBug(gateway.Phi);
                gatewayInfos.Add(new GatewayInfo { Phi = gateway.Phi, HasEapSizeBug = hasEapSizeBug });
                logger.Write(MessageType.TraceDetailed, "GatewayInfo.Phi={0}, GatewayInfo.HasEapSizeBug={1}", gateway.Phi, hasEapSizeBug);
            }
            _gatewayInfos[key] = gatewayInfos;
            logger.Write(MessageType.TraceDetailed, "Adding GatewayInfos Done, Count={0}", gatewayInfos.Count);

            return gatewayInfos;
        }

        /// <summary>
        /// The key covers every input to the stack's data creation apart from the date clamp below,
        /// so requests with identical credential, lock IDs and time settings reuse the same
        /// portions within the run. Each portion then becomes one message that is stored once for
        /// every target gateway.
        /// </summary>
        private void BuildCredentialDataInternal(DirectChangeRequest changeRequest, CredentialTimeConfiguration credentialTimeConfiguration, BuildCredentialDataContext dataContext, LockingSystemDevice credential, IEnumerable<int> gatewayPhis, bool gatewayHasEapSizeBug)
        {
            var key = new CredentialDataKey
            {
                CredentialPhi = credential.Phi,
                CredentialPhiExtension = credential.PhiExtension,
                CredentialType = credential.Type,
                CredentialDataset = credential.Dataset,
                LockIdsToSet = changeRequest.LockIdsToSet,
                LockIdsToReset = changeRequest.LockIdsToReset,
                G1CredentialId = credentialTimeConfiguration.G1CredentialId,
                TimezoneGroupG1 = credentialTimeConfiguration.TimezoneGroupG1,
                TimezoneGroupG2 = credentialTimeConfiguration.TimezoneGroupG2,
                ValidFrom = credentialTimeConfiguration.ValidFrom,
                ValidTo = credentialTimeConfiguration.ValidTo,
                ExpirationDeltaHours = credentialTimeConfiguration.ExpirationDeltaHours,
                GatewayHasEapSizeBug = gatewayHasEapSizeBug
            };

            string[] dataPortions;
            // A cache hit skips the stack call entirely.
            if (dataContext.TryGetCredentialData(key, out dataPortions) == false)
            {
                var cutoffDate = new DateTime(2007, 10, 29);
                // For a real time configuration (Id not 0), dates earlier than a fixed cutoff are
                // raised to it; the placeholder keeps DateTime.MinValue. The key holds the
                // unclamped dates.
                DateTime validFrom = (credentialTimeConfiguration.Id != 0 && credentialTimeConfiguration.ValidFrom < cutoffDate) ? cutoffDate : credentialTimeConfiguration.ValidFrom;
                DateTime validTo = (credentialTimeConfiguration.Id != 0 && credentialTimeConfiguration.ValidTo < cutoffDate) ? cutoffDate : credentialTimeConfiguration.ValidTo;

                dataPortions = _stackConnector.CreateChangeRequestCredentialData(
                    credential.Phi,
                    credential.PhiExtension,
                    credential.Type,
                    credential.Dataset,
                    changeRequest.LockIdsToSet,
                    changeRequest.LockIdsToReset,
                    credentialTimeConfiguration.G1CredentialId,
                    credentialTimeConfiguration.TimezoneGroupG1,
                    credentialTimeConfiguration.TimezoneGroupG2,
                    validFrom,
                    validTo,
                    credentialTimeConfiguration.ExpirationDeltaHours,
                    gatewayHasEapSizeBug);
                dataContext.AddCredentialData(key, dataPortions);
            }

            // build a message for each data portion
            foreach (var dataPortion in dataPortions)
            {
                // The message depends only on credential type and data portion, so it is shared by
                // all gateways.
                var message = _stackConnector.CreateChangeRequestCredentialDataMessage(credential.Type, dataPortion);

                // Null only for the placeholder pattern (Id 0 and no lock IDs); a request with Id
                // 0 that carries lock IDs still stores 0.
                int? credentialChangeRequestId = changeRequest.Id == 0 && changeRequest.LockIdsToSet.Length == 0 && changeRequest.LockIdsToReset.Length == 0 ? (int?) null : changeRequest.Id;
                // bug #13138: only write timeconfiguration ID if timeconfiguration was specified.
                int? timeConfigurationId = credentialTimeConfiguration.Id == 0 && credentialTimeConfiguration.TimezoneGroupG1 == -1 && credentialTimeConfiguration.TimezoneGroupG2 == -1  ? (int?)null : credentialTimeConfiguration.Id;
                // Example: 2 portions and 3 gateways store 6 messages with consecutive sequence
                // numbers, ordered by portion first and gateway second.
                foreach (var gatewayPhi in gatewayPhis)
                {
                    _cacheConnector.AddCredentialMessage(gatewayPhi, credentialChangeRequestId, timeConfigurationId, credential.Id, message, _messageSequenceNumber);
                    _messageSequenceNumber++;
                }
            }
        }

        /// <summary>
        /// These three cache steps run in this order on the items FetchNewExportJobs stored.
        /// </summary>
        private void PrepareNewCachedExportJobItems()
        {
            _cacheConnector.PrepareDirectChangeRequests();
            _cacheConnector.MarkExportJobItemsAsPrepared();
            _cacheConnector.LinkRelatedDirectChangeRequestItems();
        }

        /// <summary>
        /// For each locking system, takes jobs in Exported state, replaces any cached copy, copies
        /// their filtered items, and then sets the job to Fetched so the Exported filter no longer
        /// selects it.
        /// </summary>
        private IEnumerable<int> FetchNewExportJobs()
        {
            var gatewayPhisWithNewExportJobs = new HashSet<int>();

            foreach (var lockingSystem in _lockSysMgrConnector.GetLockingSystems())
            {
                var jobs = _lockSysMgrConnector.GetExportJobs(lockingSystem);

                // first copy new jobs
                var newJobs = jobs.Where(job => job.State == ExportJobState.Exported).ToList();

                // in case these ids are already in the PreProcessingInstance delete them.
                foreach (var job in newJobs)
                {
                    // A job already cached but still Exported is replaced here instead of being
                    // added twice.
                    _cacheConnector.DeleteExportJob(job.Id);
                }

                // add export jobs
                _cacheConnector.AddExportJobs(newJobs.ToArray());

                // next copy belonging job items
                foreach (var job in newJobs)
                {
                    var jobItems = _lockSysMgrConnector.GetExportJobItems(job);

                    // Only items in Exported or Accepted state are copied.
                    jobItems = jobItems.Where(item => item.State == ExportJobItemState.Exported || item.State == ExportJobItemState.Accepted);
                    // Drops a Set item only when its gateway has a lock filter that lacks the
                    // item's lock ID. Example with filter {gw 5: {10, 11}}: Set lock 12 on gw 5 is
                    // dropped, Reset lock 12 on gw 5 is kept, Set lock 12 on gw 6 is kept.
                    jobItems = jobItems.Where(jobItem =>
                        jobItem.Action != ExportJobItemAction.Set ||
                        !_assignedLockIDsPerGatewayPhi.ContainsKey(jobItem.ExportJob.GatewayPhi) ||
                        _assignedLockIDsPerGatewayPhi[jobItem.ExportJob.GatewayPhi].Contains(jobItem.LockId));

                    _cacheConnector.AddExportJobItems(jobItems.ToArray());

                    // Set only after the items are cached, so a failure before this leaves the job
                    // Exported and it is fetched again on the next run.
                    _lockSysMgrConnector.SetExportJobState(job.Id, ExportJobState.Fetched);

                    // remember gateway phi of export job for later build of direct change request messages
                    gatewayPhisWithNewExportJobs.Add(job.GatewayPhi);
                }
            }
            // A set, so each gateway PHI appears once however many jobs it received.
            return gatewayPhisWithNewExportJobs;
        }

        /// <summary>
        /// Caches time configuration sets only for credentials that exist as transponder or card
        /// devices in the same locking system; sets for other IDs are skipped.
        /// </summary>
        private void FetchCredentialTimeConfigurationSets()
        {
            foreach (var lockingSystem in _lockSysMgrConnector.GetLockingSystems())
            {
                var credentialIds = new HashSet<int>(_lockSysMgrConnector
                    .GetDevices(lockingSystem, false)
                    .Where(d => d.Type == DeviceType.Transponder ||
                                d.Type == DeviceType.Card)
                    .Select(d => d.Id));
                var timeConfigurationSets = _lockSysMgrConnector.GetCredentialTimeConfigurationSets(lockingSystem);

                foreach (var timeConfigurationSet in timeConfigurationSets)
                {
                    if (credentialIds.Contains(timeConfigurationSet.CredentialId))
                        _cacheConnector.SaveCredentialTimeConfigurationSet(timeConfigurationSet);
                }
            }
        }

        /// <summary>
        /// Default struct equality over the three ints makes it usable as a dictionary and hash set
        /// key.
        /// </summary>
        private struct CredentialKey
        {
            public int LockingSystemId;
            public int LockingSystemExtension;
            public int CredentialId;
        }

        /// <summary>
        /// Holds the inputs of CreateChangeRequestCredentialData, with lock ID arrays compared by
        /// content, not by reference.
        /// </summary>
        private struct CredentialDataKey
        {
            public int CredentialPhi;
            public int CredentialPhiExtension;
            public DeviceType CredentialType;
            public int CredentialDataset;
            public int[] LockIdsToSet;
            public int[] LockIdsToReset;
            public int G1CredentialId;
            public int TimezoneGroupG1;
            public int TimezoneGroupG2;
            public DateTime ValidFrom;
            public DateTime ValidTo;
            public int ExpirationDeltaHours;
            public bool GatewayHasEapSizeBug;

            #region Equality members

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (obj.GetType() != typeof(CredentialDataKey)) return false;
                return Equals((CredentialDataKey)obj);
            }

            public bool Equals(CredentialDataKey other)
            {

                // SequenceEqual is order-sensitive, so lock IDs [1,2] and [2,1] give different
                // keys.
                return CredentialPhi == other.CredentialPhi
                    && CredentialPhiExtension == other.CredentialPhiExtension
                    && CredentialType == other.CredentialType
                    && CredentialDataset == other.CredentialDataset
                    && LockIdsToSet.SequenceEqual(other.LockIdsToSet)
                    && LockIdsToReset.SequenceEqual(other.LockIdsToReset)
                    && G1CredentialId == other.G1CredentialId
                    && TimezoneGroupG1 == other.TimezoneGroupG1
                    && TimezoneGroupG2 == other.TimezoneGroupG2
                    && ValidFrom == other.ValidFrom
                    && ValidTo == other.ValidTo
                    && ExpirationDeltaHours == other.ExpirationDeltaHours
                    && GatewayHasEapSizeBug == other.GatewayHasEapSizeBug;
            }

            public override int GetHashCode()
            {
                // Hashes the arrays by content in the same field order that Equals compares, so
                // equal keys always produce equal hash codes.
                int result = CredentialPhi;
                result = (result * 397) ^ CredentialPhiExtension;
                result = (result * 397) ^ CredentialType.GetHashCode();
                result = (result * 397) ^ CredentialDataset;
                result = (result * 397) ^ GetValuesHashCode(LockIdsToSet);
                result = (result * 397) ^ GetValuesHashCode(LockIdsToReset);
                result = (result * 397) ^ G1CredentialId;
                result = (result * 397) ^ TimezoneGroupG1;
                result = (result * 397) ^ TimezoneGroupG2;
                result = (result * 397) ^ ValidFrom.GetHashCode();
                result = (result * 397) ^ ValidTo.GetHashCode();
                result = (result * 397) ^ ExpirationDeltaHours;
                result = (result * 397) ^ (GatewayHasEapSizeBug ? 1 : 0);
                return result;
            }

            private static int GetValuesHashCode(IEnumerable<int> array)
            {
                // A null array hashes to 0.
                if (array == null) return 0;

                // Example for [1,2]: (0*31)^1 = 1, then (1*31)^2 = 29.
                return array.Aggregate(0, (current, element) => (current * 31) ^ element);
            }

            #endregion
        }

        /// <summary>
        /// A cache of data portions for one build run; AddCredentialData is called only after a
        /// miss, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private class BuildCredentialDataContext
        {
            public void AddCredentialData(CredentialDataKey key, string[] dataPortions)
            {
                _dict.Add(key, dataPortions);
            }

            public bool TryGetCredentialData(CredentialDataKey key, out string[] dataPortions)
            {
                return _dict.TryGetValue(key, out dataPortions);
            }

            private readonly Dictionary<CredentialDataKey, string[]> _dict = new Dictionary<CredentialDataKey, string[]>();
        }

        /// <summary>
        /// A gateway PHI with the EAP-size flag the stack reported for it, as cached in
        /// _gatewayInfos.
        /// </summary>
        private struct GatewayInfo
        {
            public int Phi;
            public bool HasEapSizeBug;
        }
    }
}
