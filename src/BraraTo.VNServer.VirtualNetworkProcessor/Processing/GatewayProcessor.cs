/*
 * Moves data between a gateway stack, a cache and a locking system manager, gateway by gateway.
 * Each public operation hands a per-gateway function to a common processor chosen in the
 * constructor. That processor is either a loop on the calling thread or, when the parallel limit
 * is positive, a scheduler that starts thread-pool tasks. The constructor builds a symmetric map
 * of gateway Phis that must not be processed at the same time, from Phis sharing a device Id and
 * from configured collision groups, and the scheduler checks it before starting each task.
 * Per-gateway failures are captured and counted instead of thrown, so only successful gateways
 * appear in the result dictionaries, while an aborted command ends processing with a
 * UserAbortException. Follow-up work such as cache writes and progress reports then runs on the
 * calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.SVStackConnector.Connector;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using TraceLevel = BraraTo.VNServer.Utilities.Logging.TraceLevel;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.VirtualNetworkProcessor.Processing
{
    /// <summary>
    /// Provides methods to access the gateway.
    /// </summary>
    public class GatewayProcessor : IGatewayProcessor
    {
        #region Delegate Declarations

        /// <summary>
        /// Shared signature of the sequential and thread-pool processors, so each operation can
        /// hold either one in a field. The returned dictionary maps Phi to result only for gateways
        /// whose function did not throw. The parameters map may be null; otherwise it must hold an
        /// entry for every Phi processed.
        /// </summary>
        private delegate IDictionary<int, TResult> ProcessGatewaysFunction<TParam, TResult>(IEnumerable<int> gatewayPhis, Func<int, TParam, TResult> gatewayFunction,
                                                                                            IDictionary<int, TParam> parameters,
                                                                                            LogMessage startedMessage, LogMessage progressedMessage,
                                                                                            LogMessage succeededMessage);
        #endregion

        #region Private Fields

        /// <summary>
        /// Symmetric map from a gateway Phi to the other Phis it must never be processed alongside,
        /// filled only in the constructor and read afterwards. A Phi present as a key counts as
        /// colliding even when its set is empty, which happens for a collision group holding a
        /// single Phi.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _collidingGatewayPhisPerGatewayPhi = new Dictionary<int, HashSet<int>>();
        private readonly ILockSysMgrConnector _lockSysMgrConnector;
        private readonly ICacheConnector _cacheConnector;
        private readonly IStackConnector _stackConnector;
        /// <summary>
        /// These three are bound in the constructor to either the sequential or the parallel
        /// processor, depending on the parallel limit.
        /// </summary>
        private readonly ProcessGatewaysFunction<object, IEnumerable<GatewayUpstreamMessage>> _receiveGatewayUpstreamMessagesFunction;
        private readonly ProcessGatewaysFunction<object, object> _sendCredentialMessagesProcessFunction;
        private readonly ProcessGatewaysFunction<IEnumerable<CredentialDeactivationNotification>, object> _sendCredentialDeactivationNotificationsProcessFunction;
        /// <summary>
        /// Cap on tasks pending at once in the parallel processor; a value of zero or less selects
        /// sequential processing instead.
        /// </summary>
        private readonly int _maxNumberOfParallelTransmissions;
        /// <summary>
        /// Seed shared by concurrent deactivation sends: reset from the tick count before each
        /// batch and incremented atomically per gateway, so parallel tasks build Random instances
        /// from distinct seeds.
        /// </summary>
        private int _randomSeed;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayProcessor"/> class.
        /// </summary>
        /// <param name="lockSysMgrConnector">The connector for the LSM.</param>
        /// <param name="cacheConnector">The connector for the cache.</param>
        /// <param name="stackConnector">The connector for the stack.</param>
        /// <param name="maxNumberOfParallelTransmissions">The maximum number of parallel transmissions.</param>
        /// <param name="collisionGroups">The collision groups.</param>
        public GatewayProcessor(ILockSysMgrConnector lockSysMgrConnector, ICacheConnector cacheConnector, IStackConnector stackConnector,
                                int maxNumberOfParallelTransmissions, IEnumerable<IEnumerable<int>> collisionGroups)
        {
            _lockSysMgrConnector = lockSysMgrConnector;
            _cacheConnector = cacheConnector;
            _stackConnector = stackConnector;
            _maxNumberOfParallelTransmissions = maxNumberOfParallelTransmissions;

            // Groups the Phis of every cached gateway by device Id; Phis that share an Id are
            // treated as colliding below.
            Dictionary<int, HashSet<int>> allGatewayPhisPerGatewayId = new Dictionary<int, HashSet<int>>();
            foreach (LockingSystemDevice gateway in _cacheConnector.GetAllGateways())
            {
                if (!allGatewayPhisPerGatewayId.ContainsKey(gateway.Id))
                {
                    allGatewayPhisPerGatewayId.Add(gateway.Id, new HashSet<int>());
                }
                allGatewayPhisPerGatewayId[gateway.Id].Add(gateway.Phi);
            }

            // add gateways with colliding phis
            Dictionary<int, HashSet<int>> gatewayPhisPerGatewayPhis = new Dictionary<int, HashSet<int>>();
            // Phis sharing an Id collide pairwise, for example Id 5 with Phis 10 and 11 gives 10 →
            // {11} and 11 → {10}. The local map records only these Id-based collisions, for use
            // when widening the configured groups.
            foreach (var gatewayPhiList in allGatewayPhisPerGatewayId.Where(gatewayPhiList => gatewayPhiList.Value.Count > 1))
            {
                AddBelongingGatewaysToGateways(gatewayPhisPerGatewayPhis, gatewayPhiList.Value);
                AddBelongingGatewaysToGateways(_collidingGatewayPhisPerGatewayPhi, gatewayPhiList.Value);
            }

            // add gateways in specified collision groups
            foreach (IEnumerable<int> gatewayPhiList in collisionGroups)
            {
                // Each configured group is widened by the Id partners of its members: with the map
                // above, the group {10, 20} becomes {10, 20, 11}, and each of the three Phis then
                // collides with the other two. Groups are merged into existing entries rather than
                // replacing them.
                HashSet<int> collidingPhis = new HashSet<int>();
                foreach (int gatewayPhi in gatewayPhiList)
                {
                    HashSet<int> currentCollidingPhis;
                    if (gatewayPhisPerGatewayPhis.TryGetValue(gatewayPhi, out currentCollidingPhis))
                    {
                        collidingPhis.UnionWith(currentCollidingPhis);
                    }
                }
                AddBelongingGatewaysToGateways(_collidingGatewayPhisPerGatewayPhi, gatewayPhiList.Union(collidingPhis));
            }

            // A positive limit selects the thread-pool processor for the three transmission
            // operations; the estimate operation runs sequentially either way.
            if (maxNumberOfParallelTransmissions > 0)
            {
                _receiveGatewayUpstreamMessagesFunction = ProcessGatewaysWithLoggingAsync<object, IEnumerable<GatewayUpstreamMessage>>;
                _sendCredentialMessagesProcessFunction = ProcessGatewaysWithLoggingAsync<object, object>;
                _sendCredentialDeactivationNotificationsProcessFunction = ProcessGatewaysWithLoggingAsync<IEnumerable<CredentialDeactivationNotification>, object>;
            }
            else
            {
                _receiveGatewayUpstreamMessagesFunction = ProcessGatewaysWithLogging<object, IEnumerable<GatewayUpstreamMessage>>;
                _sendCredentialMessagesProcessFunction = ProcessGatewaysWithLogging<object, object>;
                _sendCredentialDeactivationNotificationsProcessFunction = ProcessGatewaysWithLogging<IEnumerable<CredentialDeactivationNotification>, object>;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the gateway upstream messages of the specified gateways and writes them to the cache.
        /// </summary>
        /// <param name="gatewayPhis">The Phis of the gateways to read from.</param>
        public void ReceiveGatewayUpstreamMessages(IEnumerable<int> gatewayPhis)
        {
            // Writes the collision map to the trace, at verbose level only, before each
            // transmission run.
            LogCollidingGateways();

            IContextLogger logger = Infrastructure.Logger.GetLogger();
            // The stack is read per gateway inside the processor, possibly in parallel; the unused
            // parameter slot receives default because no parameter map is passed.
            IDictionary<int, IEnumerable<GatewayUpstreamMessage>> messagesPerGateway = _receiveGatewayUpstreamMessagesFunction(gatewayPhis,
                                                                                                                               (gatewayPhi, unusedParameter) => ReceiveGatewayUpstreamMessagesFromGateway(gatewayPhi),
                                                                                                                               null,
                                                                                                                               KnownMessage.ReadGatewayUpstreamMessagesStarted,
                                                                                                                               KnownMessage.ReadGatewayUpstreamMessagesProgressed,
                                                                                                                               KnownMessage.ReadGatewayUpstreamMessagesSucceeded);

            // Cache writes happen afterwards on the calling thread, one gateway at a time.
            // Gateways whose read failed are absent from the dictionary and write nothing, and a
            // failed write is logged before the next gateway continues.
            foreach (var gatewayMessagePair in messagesPerGateway)
            {
                // write messages to cache
                try
                {
                    WriteGatewayUpstreamMessagesToCache(gatewayMessagePair.Value);
                }
                catch (Exception exception)
                {
                    logger.Write(KnownMessageType.Error, "Error while writing gateway upstream messages to cache: {0}", exception);
                 }
            }
        }

        /// <summary>
        /// Writes credential messages from the cache to gateways.
        /// </summary>
        /// <param name="gatewayPhis">The Phis of the gateways to write to.</param>
        public void SendCredentialMessages(IEnumerable<int> gatewayPhis)
        {
            LogCollidingGateways();

            // Every result value is null; only the keys matter, listing the gateways whose send
            // did not throw.
            IDictionary<int, object> results = _sendCredentialMessagesProcessFunction(gatewayPhis,
                                                                                       (gatewayPhi, unsued) =>
                                                                                           {
                                                                                               ReadCredentialMessagesFromCacheAndSendThemToGateway(
                                                                                                   gatewayPhi);
                                                                                               return null;
                                                                                           },
                                                                                       null, /* no parameters */
                                                                                       KnownMessage.WritingCredentialMessagesToGatewaysStarted,
                                                                                       KnownMessage.WritingCredentialMessagesToGatewaysProgressed,
                                                                                       KnownMessage.WritingCredentialMessagesToGatewaysSucceeded);

            // update transmission state of credential messages dispatched in data lists and no longer in cache
            foreach (CredentialMessageInfo credentialMessageInfo in
                _cacheConnector.GetInfoForLatestCredentialMessagesAttachedToCredentialDataList().Where(
                    credentialMessageInfo => results.ContainsKey(credentialMessageInfo.GatewayPhi)))
            {
                // Only credential messages of gateways that succeeded in this run are reported to
                // the locking system manager.
                try
                {
                    string gatewayIds = string.Empty;

                    HashSet<int> affectedGatewayIds;
                    if (Infrastructure.GetBelongingLocksPerGateway().TryGetValue(credentialMessageInfo.GatewayPhi, out affectedGatewayIds))
                    {
                        // Belonging Ids {3, 7} are formatted as "(3,7)"; a gateway with no entry
                        // in that map reports an empty string.
                        gatewayIds = "(" + string.Join(",", affectedGatewayIds.Select(id => id.ToString()).ToArray()) + ")";
                    }

                    _lockSysMgrConnector.ReportExportJobTransmissionProgress(credentialMessageInfo.ExportJobId, credentialMessageInfo.CredentialId, gatewayIds);
                }
                catch (Exception exception)
                {
                    // A failure for one export job is logged, and the remaining credential
                    // messages are still reported.
                    IContextLogger logger = Infrastructure.Logger.GetLogger();
                    logger.Write(KnownMessageType.Error, "Could´t set transmission state for export job {0} ({1})",
                                 credentialMessageInfo.ExportJobId, exception);
                }
            }

        }

        /// <summary>
        /// Estimates the data amounts for credential messages on gateways.
        /// </summary>
        /// <param name="gatewayPhis">The Phis of the gateways.</param>
        /// <returns>The total data amounts in bytes.</returns>
        public IDictionary<int, int> EstimateDataAmountForCredentialMessages(IEnumerable<int> gatewayPhis)
        {
            // Always sequential, with no parameters and null log messages. A gateway whose
            // estimate throws is counted as failed and left out of the returned map.
            return ProcessGatewaysWithLogging<object, int>(gatewayPhis,
                                              (gatewayPhi, unsued) =>
                                                  ReadCredentialMessagesFromCacheAndEstimateDataAmount(gatewayPhi),
                                              null, /* no parameters */
                                              null, /* no logging */
                                              null, /* no logging */
                                              null /* no logging */);
        }

        /// <summary>
        /// Sends the credential deactivation notifications to gateways
        /// </summary>
        /// <param name="specifiedGatewayPhis">The specified gateway phis.</param>
        /// <param name="existingGateways">The existing gateways.</param>
        public void SendCredentialDeactivationNotifications(IEnumerable<int> specifiedGatewayPhis, IEnumerable<LockingSystemDevice> existingGateways)
        {
            LogCollidingGateways();

            IContextLogger logger = Infrastructure.Logger.GetLogger();

            // create a mapping from gateway Phi to CredentialDeactivationNotifications
            Dictionary<int, IEnumerable<CredentialDeactivationNotification>> notificationsPerGatewayPhi = new Dictionary<int, IEnumerable<CredentialDeactivationNotification>>();    // maps gateway Phis to notifications for this gateway

            // Each specified Phi is looked up in the cache separately. A Phi of 0 spreads its
            // notifications over every existing gateway, any other Phi applies only to the
            // existing gateway with that Phi, and a Phi absent from existingGateways contributes
            // nothing. A notification goes to a gateway only when both the Id and the Extension of
            // their locking systems match.
            foreach (int specifiedGatewayPhi in specifiedGatewayPhis)
            {
                try
                {
                    IEnumerable<CredentialDeactivationNotification> notifications = _cacheConnector.GetCredentialDeactivationNotifications(specifiedGatewayPhi);

                    // handle the case where a specific gateway ist specified
                    if (specifiedGatewayPhi != 0)
                    {
                        // fetch the gateway with the specified Phi
                        LockingSystemDevice gateway = existingGateways.FirstOrDefault(x => x.Phi == specifiedGatewayPhi);
                        if (gateway != null)
                        {
                            // find notifications for any gateways that configures the gateway with the specified Phi
                            List<CredentialDeactivationNotification> notificationsForThisGateway = notificationsPerGatewayPhi.ContainsKey(specifiedGatewayPhi)
                                                                                                       ? (List<CredentialDeactivationNotification>)notificationsPerGatewayPhi[specifiedGatewayPhi]
                                                                                                       : null;

                            // iterate over all notifications to find any that are valid for the selected gateway
                            foreach (CredentialDeactivationNotification notification in notifications)
                            {
                                if (gateway.LockingSystem.Id == notification.LockingSystem.Id && gateway.LockingSystem.Extension == notification.LockingSystem.Extension)
                                {
                                    // if there is no notification so far for this gateway, create a new list
                                    if (notificationsForThisGateway == null)
                                    {
                                        notificationsForThisGateway = new List<CredentialDeactivationNotification>();
                                        // The list is stored under the Phi before anything is
                                        // added to it, so later specified Phis append to this same
                                        // entry instead of adding a second key.
                                        notificationsPerGatewayPhi.Add(gateway.Phi, notificationsForThisGateway);
                                    }

                                    // add the notification to the gateway
                                    notificationsForThisGateway.Add(notification);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every existing gateway is matched against the same notifications, so one
                        // notification can land in several gateways' lists.
                        foreach (LockingSystemDevice gateway in existingGateways)
                        {
                            // find notifications for any gateways that configures the gateway with the specified Phi
                            List<CredentialDeactivationNotification> notificationsForThisGateway = notificationsPerGatewayPhi.ContainsKey(gateway.Phi)
                                                                                                       ? (List<CredentialDeactivationNotification>)notificationsPerGatewayPhi[gateway.Phi]
                                                                                                       : null;


                            // iterate over all notifications to find any that are valid for the selected gateway
                            foreach (CredentialDeactivationNotification notification in notifications)
                            {
                                if (gateway.LockingSystem.Id == notification.LockingSystem.Id && gateway.LockingSystem.Extension == notification.LockingSystem.Extension)
                                {
                                    // if there is no notification so far for this gateway, create a new list
                                    if (notificationsForThisGateway == null)
                                    {
                                        notificationsForThisGateway = new List<CredentialDeactivationNotification>();
                                        notificationsPerGatewayPhi.Add(gateway.Phi, notificationsForThisGateway);
                                    }

                                    // add the notification to the gateway
                                    notificationsForThisGateway.Add(notification);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A cache failure for one specified Phi is logged, and the remaining Phis are
                    // still collected.
                    logger.Write(KnownMessageType.Error, "Error while reading deactivation notifications from cache: {0}", exception);
                }
            }

            // CDI-294, remove duplicate messages
            // The notifications are sorted by CredentialId, so duplicates are adjacent.
            // The duplicate messages must be removed here, because some credential messages like the 
            // one for deactivation of a G1 member don't have a credential id.
            foreach (KeyValuePair<int, IEnumerable<CredentialDeactivationNotification>> kvp in notificationsPerGatewayPhi)
            {
                // The cast holds because every value in this map is a List created above.
                List<CredentialDeactivationNotification> notifications = (List<CredentialDeactivationNotification>)kvp.Value;
                // List.Sort is not stable, so which of two notifications with equal Ids survives
                // is not defined.
                notifications.Sort((x, y) => x.CredentialId.CompareTo(y.CredentialId));
                int i = 0;
                // The earlier of two equal neighbours is removed and the same index is checked
                // again: [2, 4, 4, 4, 7] loses index 1 twice and ends as [2, 4, 7].
                while (i < notifications.Count - 1)
                {
                    if (notifications[i].CredentialId == notifications[i + 1].CredentialId)
                    {
                        notifications.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // send notifications for found gateways to gateways
            IEnumerable<int> gatewayPhis = notificationsPerGatewayPhi.Keys;
            // Gives each batch a fresh starting seed; every gateway task then increments it
            // atomically.
            Interlocked.Exchange(ref _randomSeed, Environment.TickCount);
            // The notification map doubles as the per-gateway parameter map, so each task receives
            // exactly the list collected for its Phi, and only its keys are contacted.
            _sendCredentialDeactivationNotificationsProcessFunction(gatewayPhis, (gatewayPhi, gatewayNotifications) =>
                                                                                     {
                                                                                         SendCredentialDeactivationNotificationsToGateway(gatewayPhi, gatewayNotifications);
                                                                                         return null;
                                                                                     },
                                                                    notificationsPerGatewayPhi,
                                                                    KnownMessage.WritingCredentialDeactivationNotificationsToGatewaysStarted,
                                                                    KnownMessage.WritingCredentialDeactivationNotificationsToGatewaysProgressed,
                                                                    KnownMessage.WritingCredentialDeactivationNotificationsToGatewaysSucceeded);
        }

        /// <summary>
        /// Makes every Phi in the sequence collide with every other one, merging into any set
        /// already stored. For {10, 11, 20} this adds 10 → {11, 20}, 11 → {10, 20} and 20 → {10,
        /// 11}.
        /// </summary>
        private void AddBelongingGatewaysToGateways(IDictionary<int, HashSet<int>> belongingGateways, IEnumerable<int> gatewayPhis)
        {
            foreach (int gatewayPhi in gatewayPhis)
            {
                if (!belongingGateways.ContainsKey(gatewayPhi))
                {
                    belongingGateways.Add(gatewayPhi, new HashSet<int>());
                }
                int currentPhi = gatewayPhi;
                // UnionWith consumes the filter at once, adding all members except the current
                // Phi.
                belongingGateways[gatewayPhi].UnionWith(gatewayPhis.Where(phi => phi != currentPhi));
            }
        }
        #endregion

        #region Private Multithreading-Capable Gateway Process Methods

        /// <summary>
        /// Sequential processor: runs every gateway in input order on the calling thread. Function
        /// failures are caught and counted. A missing parameter entry, or an abort detected after a
        /// gateway, ends the loop with an exception, and the succeeded message is then not written.
        /// </summary>
        private IDictionary<int, TResult> ProcessGatewaysWithLogging<TParam, TResult>
            (IEnumerable<int> gatewayPhis,
             Func<int, TParam, TResult> gatewayFunction,
             IDictionary<int, TParam> parameters,
             LogMessage startedMessage, LogMessage progressedMessage, LogMessage succeededMessage)
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            // logging started
            logger.Write(startedMessage);

            Dictionary<int, TResult> results = new Dictionary<int, TResult>();

            // process each gateway
            int gatewayProcessed = 0;
            int gatewaysFailed = 0;
            // Count() enumerates the input here and the loop enumerates it again, so the sequence
            // must yield the same Phis both times.
            int totalGatewayCount = gatewayPhis.Count();
            foreach (int gatewayPhi in gatewayPhis)
            {
                var gatewayTaskDataSet = new GatewayTaskDataSet<TResult> { GatewayPhi = gatewayPhi, Exception = null, Result = default(TResult) };
                TParam parameter = GetGatewayParameter(parameters, gatewayPhi);
                ProcessGatewayTask(gatewayFunction, parameter, gatewayTaskDataSet);
                // The position passed is 1-based, so after the third of ten gateways progress
                // reads 3 of 10.
                ProcessGatewayTaskResults(gatewayTaskDataSet, results, gatewayProcessed + 1, ref gatewaysFailed, totalGatewayCount, progressedMessage);

                gatewayProcessed++;
            }

            // logging succeeded
            logger.Write(succeededMessage, totalGatewayCount, gatewaysFailed);

            return results;
        }

        /// <summary>
        /// Parallel processor: a loop on the calling thread starts thread-pool tasks up to the
        /// limit, blocks until one finishes, records it, and repeats until every distinct Phi has
        /// finished. Colliding gateways go first and never run alongside a collision partner.
        /// Gateways without collisions start only once no colliding gateway is unstarted or
        /// pending. Example with limit 2, Phis {1, 2, 3, 4} and 1 colliding with 2: one pass starts
        /// one of 1 and 2, the next pass the other, and the last pass starts 3 and 4 together.
        /// </summary>
        private IDictionary<int, TResult> ProcessGatewaysWithLoggingAsync<TParam, TResult>
            (IEnumerable<int> gatewayPhis,
             Func<int, TParam, TResult> gatewayFunction,
             IDictionary<int, TParam> parameters,
             LogMessage startedMessage, LogMessage progressedMessage, LogMessage succeededMessage)
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            // logging started
            logger.Write(startedMessage);

            // create list of pending collections
            List<AsyncGatewayTaskDataSet<TResult>> pendingGatewayTaskDataSets = new List<AsyncGatewayTaskDataSet<TResult>>();

            // create result mapping
            Dictionary<int, TResult> results = new Dictionary<int, TResult>();

            // create list of gateways to be processed
            HashSet<int> unqueuedGatewayPhis = new HashSet<int>(gatewayPhis);

            // track number of processed and failed gateways
            int totalGatewayCount = unqueuedGatewayPhis.Count;
            int numberOfGatewaysFinished = 0;
            int numberOfFailedGateways = 0;
            // Number of started tasks not yet collected; it always equals the size of the pending
            // list.
            int numberOfGatewaysInQueue = 0;

            // queue gateway tasks that are not colliding with other gateway tasks
            List<int> gatewayPhisWithoutCollidingGatewayPhis =
                gatewayPhis.Where(gw => !_collidingGatewayPhisPerGatewayPhi.Keys.Contains(gw)).ToList();

            // debug
            LogGatewaysWithoutConflictingGatewaysList(gatewayPhisWithoutCollidingGatewayPhis);

            // while not all phis processed...
            while (numberOfGatewaysFinished < totalGatewayCount)
            {
                // queue gateway tasks without colliding gateway phis
                List<int> startedGatewayPhis = new List<int>();
                // Each pass walks all unstarted Phis and skips those that must wait. New tasks
                // enter the pending list immediately, so a partner started earlier in the same
                // pass already blocks its colliding Phis.
                foreach (int gatewayPhi in unqueuedGatewayPhis)
                {
                    // exit loop when all available threads are used
                    if (numberOfGatewaysInQueue >= _maxNumberOfParallelTransmissions)
                    {
                        break;
                    }

                    // when gateway is in list without colliding gateways and there are colliding gateways left or their tasks pending, skip gateway this time
                    if (gatewayPhisWithoutCollidingGatewayPhis.Contains(gatewayPhi) &&
                        (unqueuedGatewayPhis.Count > gatewayPhisWithoutCollidingGatewayPhis.Count ||
                         pendingGatewayTaskDataSets.Any(ds => !gatewayPhisWithoutCollidingGatewayPhis.Contains(ds.GatewayPhi))))
                    {
                        // The count test works because gateways without collisions stay unstarted
                        // during the colliding phase: the unstarted set is larger than that list
                        // exactly while some colliding Phi is still unstarted.
                        continue;
                    }

                    // get colliding gateway phis for currently examined gateway phi
                    HashSet<int> collidingGatewayPhis;

                    // check if gateway phi itself is colliding with another phi
                    if (_collidingGatewayPhisPerGatewayPhi.TryGetValue(gatewayPhi, out collidingGatewayPhis))
                    {
                        // skip gateway phi this time if one belonging gateway phi is currently processed
                        if (collidingGatewayPhis.Intersect(pendingGatewayTaskDataSets.Select(ds => ds.GatewayPhi)).Any())
                        {
                            continue;
                        }
                    }

                    // gateway can be assumed as free of collisions -> queue gateway task
                    TParam parameter = GetGatewayParameter(parameters, gatewayPhi);
                    // The parameter is fetched on the scheduling thread and captured for the task.
                    AsyncGatewayTaskDataSet<TResult> newGatewayTaskDataSet =
                        QueueGatewayTask(gatewayPhi, gatewayFunction, parameter);

                    // add started gateway task data set to pending list
                    pendingGatewayTaskDataSets.Add(newGatewayTaskDataSet);

                    // log
                    startedGatewayPhis.Add(gatewayPhi);

                    // track number of pending collections
                    numberOfGatewaysInQueue++;
                }

                // remove queued gateway phis from list of unqueued phis, outside of foreach()
                startedGatewayPhis.ForEach(gatewayPhi => unqueuedGatewayPhis.Remove(gatewayPhi));

                // WaitAny thread finished
                AsyncGatewayTaskDataSet<TResult> finishedGatewayTaskDataSet = WaitForAnyPendingGatewayTask(pendingGatewayTaskDataSets);
                // Null only when nothing is pending. With a positive limit and unfinished
                // gateways, every pass then finds a gateway to start, so the loop keeps
                // progressing.
                if (finishedGatewayTaskDataSet != null)
                {
                    // track number of pending collections
                    numberOfGatewaysInQueue--;

                    numberOfGatewaysFinished++;
                    pendingGatewayTaskDataSets.Remove(finishedGatewayTaskDataSet);
                    // Results and counters are updated only on this scheduling thread, never by
                    // the workers.
                    ProcessGatewayTaskResults(finishedGatewayTaskDataSet, results, numberOfGatewaysFinished, ref numberOfFailedGateways, totalGatewayCount, progressedMessage);
                }
            }
            // logging "succeeded"
            logger.Write(succeededMessage, totalGatewayCount, numberOfFailedGateways);

            return results;
        }

        /// <summary>
        /// Starts the function on a thread-pool thread and returns at once. The data set is passed
        /// as state, and its event is set in a finally block, so the waiter is released even if the
        /// trace writes throw; function exceptions are already captured by ProcessGatewayTask.
        /// </summary>
        private AsyncGatewayTaskDataSet<TResult> QueueGatewayTask<TParam, TResult>(int gatewayPhi, Func<int, TParam, TResult> gatewayFunction, TParam parameter)
        {
            AsyncGatewayTaskDataSet<TResult> asyncGatewayTaskDataSet = new AsyncGatewayTaskDataSet<TResult>
                {
                    GatewayPhi = gatewayPhi, Exception = null, Result = default(TResult), WaitHandle = new ManualResetEvent(false)
                };
            ThreadPool.QueueUserWorkItem(state =>
            {
                IContextLogger logger = Infrastructure.Logger.GetLogger();

                AsyncGatewayTaskDataSet<TResult> gatewayTaskDataSet = (AsyncGatewayTaskDataSet<TResult>)state;
                try
                {
                    logger.Write(MessageType.TraceVerbose, "Starting asynchronous task for gateway {0}...", gatewayTaskDataSet.GatewayPhi);
                    ProcessGatewayTask(gatewayFunction, parameter, gatewayTaskDataSet);
                }
                finally
                {
                    logger.Write(MessageType.TraceVerbose, "Asynchronous task for gateway {0} finished.", gatewayTaskDataSet.GatewayPhi);
                    gatewayTaskDataSet.WaitHandle.Set();
                }
            },
            asyncGatewayTaskDataSet);
            return asyncGatewayTaskDataSet;
        }

        /// <summary>
        /// Blocks until one pending task signals, then finds its data set by handle identity. The
        /// handle is disposed and cleared so a collected task is never waited on again, and null is
        /// returned when no handle is left to wait on.
        /// </summary>
        private AsyncGatewayTaskDataSet<TResult> WaitForAnyPendingGatewayTask<TResult>(IEnumerable<AsyncGatewayTaskDataSet<TResult>> gatewayTaskDataSets)
        {
            ManualResetEvent[] waitHandles =
                gatewayTaskDataSets.Where(ds => ds.WaitHandle != null).Select(ds => ds.WaitHandle).ToArray();
            if (!waitHandles.Any())
            {
                return null;
            }
            // WaitAny returns the index of a signaled handle in the array built here; when several
            // are signaled, it returns the lowest such index.
            int finishedTaskIndex = WaitHandle.WaitAny(waitHandles);
            AsyncGatewayTaskDataSet<TResult> gatewayTaskDataSet =
                gatewayTaskDataSets.First(ds => ds.WaitHandle == waitHandles[finishedTaskIndex]);
            gatewayTaskDataSet.WaitHandle.Dispose();
            gatewayTaskDataSet.WaitHandle = null;
            return gatewayTaskDataSet;
        }

        /// <summary>
        /// Without a parameter map every gateway gets default(TParam); with one, a Phi missing from
        /// it throws KeyNotFoundException.
        /// </summary>
        private TParam GetGatewayParameter<TParam>(IDictionary<int, TParam> parameters, int gatewayPhi)
        {
            return parameters == null ? default(TParam) : parameters[gatewayPhi];
        }

        /// <summary>
        /// Any exception from the function is stored instead of thrown, so one failing gateway
        /// never stops the others; Result then keeps its default.
        /// </summary>
        private void ProcessGatewayTask<TParam, TResult>(Func<int, TParam, TResult> gatewayFunction, TParam parameter, GatewayTaskDataSet<TResult> gatewayTaskDataSet)
        {
            try
            {
                gatewayTaskDataSet.Result = gatewayFunction(gatewayTaskDataSet.GatewayPhi, parameter);
            }
            catch (Exception exception)
            {
                gatewayTaskDataSet.Exception = exception;
            }
        }

        /// <summary>
        /// Called once per finished gateway on the processing thread. Progress is written before
        /// the abort check, so the gateway that finished last is still reported, and an abort then
        /// throws out of the processor. Successes go into results; failures are only counted and
        /// logged, access failures through the known message and anything else with the full
        /// exception.
        /// </summary>
        private void ProcessGatewayTaskResults<TResult>(GatewayTaskDataSet<TResult> gatewayTaskDataSet, Dictionary<int, TResult> results,
                                                        int numberOfGatewaysProcessed, ref int numOfGatewaysFailed, int totalNoOfGateways, LogMessage progressedMessage)
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();
            
            Exception exception = gatewayTaskDataSet.Exception;

            // logging
            logger.Write(progressedMessage, numberOfGatewaysProcessed, totalNoOfGateways, gatewayTaskDataSet.GatewayPhi);

            if (_lockSysMgrConnector.IsCurrentCommandAborted)
            {
                throw new UserAbortException();
            }

            if (exception == null)
            {
                results.Add(gatewayTaskDataSet.GatewayPhi, gatewayTaskDataSet.Result);
            }
            else
            {
                numOfGatewaysFailed++;
                if (exception is AccessingGatewayFailedException)
                {
                    logger.Write(KnownMessage.GatewayAccessError, gatewayTaskDataSet.GatewayPhi);
                }
                else
                {
                    logger.Write(KnownMessageType.Error, "Unexpected error while processing gateway {0}: {1}", gatewayTaskDataSet.GatewayPhi, exception);
                }
            }
        }
        #endregion

        #region Private Process Methods

        private IEnumerable<GatewayUpstreamMessage> ReceiveGatewayUpstreamMessagesFromGateway(int gatewayPhi)
        {
            // ToList runs any deferred reading inside the gateway task, so its exceptions are
            // captured there rather than raised later during the cache write.
            return _stackConnector.ReadGatewayUpstreamMessages(gatewayPhi).ToList();
        }


        private void WriteGatewayUpstreamMessagesToCache(IEnumerable<GatewayUpstreamMessage> messages)
        {
            // The index is the message's position within this gateway's batch and restarts at 0
            // for every gateway.
            int i = 0;
            foreach (GatewayUpstreamMessage message in messages)
            {
                _cacheConnector.AddGatewayUpstreamMessage(message, i++);
            }
        }

        /// <summary>
        /// Sends the gateway's pending update data when the cache holds any, and otherwise its
        /// credential messages that are not yet in a data list. New credential messages therefore
        /// wait until no pending update data remains.
        /// </summary>
        private void ReadCredentialMessagesFromCacheAndSendThemToGateway(int gatewayPhi)
        {
            try
            {
                string updateData = _cacheConnector.GetPendingGatewayUpdateData(gatewayPhi);
                if (!string.IsNullOrEmpty(updateData))
                {
                    _stackConnector.SendUpdateDataToGateway(gatewayPhi, updateData);
                }
                else
                {
                    // The memory already used by existing data-list items and the grouped messages
                    // both go to the stack connector, which draws new message Ids from the cache
                    // through the callback.
                    IEnumerable<CredentialDataListItemMemoryAllocation> memoryAllocs = GetMemoryAllocationForExistingCredentialDataListItems(gatewayPhi);
                    Dictionary<int, CredentialMessagesEnvelope> credentialMessagesPerCredentialId = GetCredentialMessagesNotAttachedToCredentialDataList(gatewayPhi);

                    // (re)transmit credential messages and dispatch list
                    IDictionary<int, CredentialMessagesEnvelope> acceptedCredentialMessages = null;
                    try
                    {
                        acceptedCredentialMessages =
                            _stackConnector.SendCredentialMessagesToGateway(gatewayPhi, credentialMessagesPerCredentialId, memoryAllocs,
                                                                            credentialId => _cacheConnector.GetNextMessageId(credentialId, true));
                    }
                    catch (AccessingGatewayFailedException exception)
                    {
                        // An access failure can carry the messages the gateway accepted before
                        // failing; they are taken from the exception so the finally block still
                        // stores them. Other exceptions leave the variable null, and nothing is
                        // stored.
                        acceptedCredentialMessages = exception.AcceptedCredentialMessages;
                        throw;
                    }
                    finally
                    {
                        // save possibly accepted messages in cache
                        if (acceptedCredentialMessages != null)
                        {
                            // Each accepted envelope is added to the cache as a data-list item,
                            // and its messages are attached to the Id the cache returns for it.
                            foreach (CredentialMessagesEnvelope messages in acceptedCredentialMessages.Values)
                            {
                                int credentialDataListItemId = _cacheConnector.AddCredentialDataListItem(messages.CredentialDataListItem);
                                foreach (CredentialMessage message in messages.Messages)
                                {
                                    _cacheConnector.AttachCredentialMessageToCredentialDataList(message.Id, credentialDataListItemId);
                                }
                            }
                        }
                    }
                }

                // remove the pending gateway update data if there is any
                _cacheConnector.DeletePendingGatewayUpdateData(gatewayPhi);
            }
            catch (AccessingGatewayFailedException exception)
            {
                // On an access failure, the stored update data is replaced by whatever the
                // exception carries, or simply removed if it carries none. The exception is then
                // rethrown so the processor counts the gateway as failed.
                _cacheConnector.DeletePendingGatewayUpdateData(gatewayPhi);

                if (exception.PendingGatewayData != null)
                {
                    _cacheConnector.AddPendingGatewayUpdateData(gatewayPhi, exception.PendingGatewayData);
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the same cache inputs and Id callback as the send path but only asks the stack
        /// connector for a byte amount; this method itself sends and stores nothing.
        /// </summary>
        private int ReadCredentialMessagesFromCacheAndEstimateDataAmount(int gatewayPhi)
        {
            IEnumerable<CredentialDataListItemMemoryAllocation> memoryAllocs = GetMemoryAllocationForExistingCredentialDataListItems(gatewayPhi);
            Dictionary<int, CredentialMessagesEnvelope> credentialMessagesPerCredentialId = GetCredentialMessagesNotAttachedToCredentialDataList(gatewayPhi);

            // calculate how many messages fit into memory
            return _stackConnector.EstimateDataAmountForCredentialMessages(gatewayPhi, credentialMessagesPerCredentialId, memoryAllocs,
                                                                           credentialId => _cacheConnector.GetNextMessageId(credentialId, true));
        }

        /// <summary>
        /// Sends at most two of the gateway's notifications per call, picked at random without
        /// replacement, and leaves the rest unsent in this call. The list is copied first, so the
        /// caller's list stays untouched.
        /// </summary>
        private void SendCredentialDeactivationNotificationsToGateway(int gatewayPhi, IEnumerable<CredentialDeactivationNotification> notifications)
        {
            // (re)transmit credential deactivation notifications to gateway
            List<CredentialDeactivationNotification> sendNotifications = notifications.ToList();
            // Interlocked.Increment gives each concurrent task a distinct seed; Random instances
            // built from equal seeds would pick the same indexes.
            int currentRandomSeed = Interlocked.Increment(ref _randomSeed);
            Random r = new Random(currentRandomSeed);
            // Step 1: select at max 2 notifications randomly and remove them from the original list
            List<CredentialDeactivationNotification> usableNotifications = new List<CredentialDeactivationNotification>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 2; i++)
            {
                if (sendNotifications.Count > 0)
                {
                    // With Ids 5, 8 and 9, Next(3) returning 1 takes 8, then Next(2) picks from 5
                    // and 9. The log shows for instance "8(G2),5(G1)" once the leading comma is
                    // cut off, or "(none)" when the list was empty.
                    int index = r.Next(sendNotifications.Count);
                    usableNotifications.Add(sendNotifications[index]);
                    sb.Append(",").Append(sendNotifications[index].CredentialId).Append(sendNotifications[index].IsG1 ? "(G1)" : "(G2)");
                    sendNotifications.RemoveAt(index);                    
                }
            }
            // logging
            IContextLogger logger = Infrastructure.Logger.DefaultContextLogger;
            logger.Write(MessageType.TraceImportant ,"Deactivating credentials {0} on gateway {1}",
                         sb.Length>0?sb.ToString().Substring(1):"(none)", gatewayPhi);
            // Step 2: call stack connector to send notifications
            _stackConnector.SendCredentialDeactivationNotificationsToGateway(gatewayPhi, usableNotifications);
        }

        private IEnumerable<CredentialDataListItemMemoryAllocation> GetMemoryAllocationForExistingCredentialDataListItems(int gatewayPhi)
        {
            // Projects the gateway's cached data-list items into allocation records. The Select is
            // deferred, so the projection runs each time the caller enumerates the result.
            return _cacheConnector.GetCredentialDataListItems(gatewayPhi).Select(
                item => new CredentialDataListItemMemoryAllocation
                            {
                                ListObjectId = item.ListObjectId,
                                CredentialId = item.CredentialId,
                                Offset = item.Offset,
                                Bytes = item.Bytes
                            });
        }

        /// <summary>
        /// Groups the gateway's unattached messages by credential Id, keeping cache order within
        /// each group, into envelopes without a data-list item. Returns an empty dictionary when
        /// there are none; the cast below holds because every Messages list is created here.
        /// </summary>
        private Dictionary<int, CredentialMessagesEnvelope> GetCredentialMessagesNotAttachedToCredentialDataList(int gatewayPhi)
        {
            Dictionary<int, CredentialMessagesEnvelope> credentialMessagesPerCredentialId =
                new Dictionary<int, CredentialMessagesEnvelope>();

            // group credential messages with credential ids
            foreach (CredentialMessage credentialMessage in _cacheConnector.GetCredentialMessagesNotAttachedToCredentialDataList(gatewayPhi))
            {
                if (!credentialMessagesPerCredentialId.ContainsKey(credentialMessage.CredentialId))
                {
                    CredentialMessagesEnvelope messages = new CredentialMessagesEnvelope
                                                              {
                                                                  CredentialDataListItem = null,
                                                                  Messages = new List<CredentialMessage>()
                                                              };

                    credentialMessagesPerCredentialId.Add(credentialMessage.CredentialId, messages);
                }
                ((List<CredentialMessage>)credentialMessagesPerCredentialId[credentialMessage.CredentialId].Messages).Add(credentialMessage);
            }
            return credentialMessagesPerCredentialId;
        }

        /// <summary>
        /// When tracing is at verbose level or higher, writes a header and then one line per
        /// colliding Phi, such as "  10: 11 20". With an empty map nothing is written.
        /// </summary>
        private void LogCollidingGateways()
        {
            MessageType messageType = MessageType.TraceVerbose;
            if (Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Verbose)
            {
                IContextLogger logger = Infrastructure.Logger.DefaultContextLogger;
                if (_collidingGatewayPhisPerGatewayPhi.Count > 0)
                {
                    logger.Write(messageType, "Colliding gateway PHIs detected:");
                }
                foreach (KeyValuePair<int, HashSet<int>> keyValuePair in _collidingGatewayPhisPerGatewayPhi)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("  {0}:", keyValuePair.Key);
                    foreach (int gatewayPhi in keyValuePair.Value)
                    {
                        sb.AppendFormat(" {0}", gatewayPhi);
                    }
                    logger.Write(messageType, sb.ToString());
                }
            }
        }

        /// <summary>
        /// At verbose level, writes the Phis without collision partners on one line, such as "   3
        /// 4". The header appears only for a non-empty list, while the line itself is written even
        /// when the list is empty.
        /// </summary>
        private void LogGatewaysWithoutConflictingGatewaysList(IList<int> phis)
        {
            MessageType messageType = MessageType.TraceVerbose;
            if (Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Verbose)
            {
                IContextLogger logger = Infrastructure.Logger.DefaultContextLogger;
                if (phis.Count > 0)
                {
                    logger.Write(messageType, "Gateway PHIs without having conflicting gateway PHIs detected:");
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("  ");
                foreach (int gatewayPhi in phis)
                {
                    sb.AppendFormat(" {0}", gatewayPhi);
                }
                logger.Write(messageType, sb.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Data set used to remember the result and state of a queued gateway task.
        /// </summary>
        private class GatewayTaskDataSet<TResult>
        {
            public int GatewayPhi { get; set; }
            /// <summary>
            /// Null marks success; otherwise the processor counts the gateway as failed and ignores
            /// Result.
            /// </summary>
            public Exception Exception { get; set; }
            public TResult Result { get; set; }
        }

        /// <summary>
        /// Data set used to remember the result and state of an asynchronous gateway task.
        /// </summary>
        private class AsyncGatewayTaskDataSet<TResult> : GatewayTaskDataSet<TResult>
        {
            /// <summary>
            /// Created unsignaled for each task, set by the worker when the function returns, then
            /// disposed and set to null by the waiter once collected. Null therefore means the task
            /// has already been taken.
            /// </summary>
            public ManualResetEvent WaitHandle { get; set; }
        }
    }
}
