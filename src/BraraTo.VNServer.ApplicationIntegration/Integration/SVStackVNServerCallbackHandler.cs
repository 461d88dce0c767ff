/*
 * Answers the device stack's callbacks by delegating to the connectors. Raw public reads, writes,
 * reads and EAS requests pass unchanged to the CN server connector. Device data reads and writes
 * look the device up in the cache first, then exchange the data with the LSM, converting between
 * bytes and strings. Datablock progress is written to the local logger. Other stack messages go to
 * the LSM command log, and each such call returns the LSM's abort flag.
 */
using System.Collections.Generic;
using System.Linq;
using BraraTo.VNServer.CNServerConnector.Connector;
using BraraTo.VNServer.Utilities;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Helpers;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.ApplicationIntegration.Integration
{
    public class SVStackVNServerCallbackHandler : DeviceStack.IVNServerCallbacks
    {
        private readonly ICommNodeServerConnector _cnServerConnector;
        private readonly ILockSysMgrConnector _lockSysMgrConnector;
        private readonly ICacheConnector _cacheConnector;


        public SVStackVNServerCallbackHandler(ICommNodeServerConnector cnServerConnector, ILockSysMgrConnector lockSysMgrConnector, ICacheConnector cacheConnector)
        {
            _cnServerConnector = cnServerConnector;
            _lockSysMgrConnector = lockSysMgrConnector;
            _cacheConnector = cacheConnector;
        }
        #region Implementation of IVNServerCallbacks


        public string ReadPublic(int phi, int page)
        {
            return _cnServerConnector.ReadPublic(phi, page);
        }
        public void Write(int phi, string payload, string header, int writeSlowTimeoutMs)
        {
            _cnServerConnector.Write(phi, payload, header, writeSlowTimeoutMs);
        }
        public string Read(int phi, int readIndex, int responseLength)
        {
            return _cnServerConnector.Read(phi, readIndex, responseLength);
        }
        public string GetEas(int phi, int dataset, string hEAS, string payload)
        {
            return _cnServerConnector.GetEas(phi, dataset, hEAS, payload);
        }

        /// <summary>
        /// The device type and dataset sent to the LSM come from the cached device, not from
        /// deviceTypeAsInt and dataset.
        /// </summary>
        public string GetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset)
        {
            var logger = Infrastructure.Logger.GetLogger();

            var device = _cacheConnector.GetDevice(phi, phiExtension);
            // Only the LSM call and conversion are guarded; an exception from the cache lookup
            // propagates to the stack.
            try
            {
                var data = _lockSysMgrConnector.GetDeviceData(phi, phiExtension, device.Type, device.Dataset).Data;
                return BytesStringConverter.BytesToString(data);
            }
            catch(System.InvalidOperationException)
            {
                logger.Write(KnownMessageType.Error, "Device data couldn´t be retrieved for PHI {0}.", phi);
                return string.Empty;
            }
        }
        /// <summary>
        /// Uses the same cache lookup as GetDeviceData. Version and progMem are passed through
        /// unchanged, and the data string is converted back to bytes.
        /// </summary>
        public void SetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset, int version, int progMem, string dataString)
        {
            var device = _cacheConnector.GetDevice(phi, phiExtension);

            var data = new LockingSystemDeviceData
            {
                Version = version,
                ProgMem = progMem,
                Data = BytesStringConverter.StringToBytes(dataString)
            };

            _lockSysMgrConnector.SetDeviceData(phi, phiExtension, device.Type, device.Dataset, data);
        }

        /// <summary>
        /// These three callbacks only write to the local logger, using the known message with the
        /// given numbers as arguments.
        /// </summary>
        public void TransmitDatablockStarted(int phi, int phiExtension, int dataset)
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(KnownMessage.TransmitDatablockStarted, phi, phiExtension, dataset);
        }
        public void TransmitDatablockProgressed(int current, int total, int phi, int phiExtension, int dataset)
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(KnownMessage.TransmitDatablockProgressed, current, total, phi, phiExtension, dataset);
        }
        public void TransmitDatablockSucceeded(int phi, int phiExtension, int dataset)
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(KnownMessage.TransmitDatablockSucceeded, phi, phiExtension, dataset);
        }

        /// <summary>
        /// Matches messageId against the Ids of the three datablock progress messages. For example,
        /// a messageId equal to TransmitDatablockProgressed.Id sends that known message with only
        /// args, ignoring descriptionFormat, nestingLevel and argDescriptions. Any other Id is sent
        /// through the generic overload with every argument.
        /// </summary>
        public bool SendMessageAndCheckForAbortion(int messageTypeId, int messageId, string descriptionFormat, int nestingLevel, IEnumerable<string> argDescriptions, IEnumerable<object> args)
        {
            var structuredProgressMessages = new List<LogMessage>
                                    {
                                        KnownMessage.TransmitDatablockStarted,
                                        KnownMessage.TransmitDatablockProgressed,
                                        KnownMessage.TransmitDatablockSucceeded
                                    };

            // Set when a known message matched, so the generic write is skipped.
            var done = false;
            foreach(var message in structuredProgressMessages)
            {
                if(messageId != message.Id) continue;

                _lockSysMgrConnector.WriteCommandLogMessage(message, args.ToArray());
                done = true;
                break;
            }

            if(!done)
            {
                _lockSysMgrConnector.WriteCommandLogMessage(messageId, messageTypeId, descriptionFormat, nestingLevel, argDescriptions.ToArray(), args.ToArray());
            }

            // Read after the message is written, so every message the stack sends also works as a
            // check for whether the current command has been aborted.
            return _lockSysMgrConnector.IsCurrentCommandAborted;
        }

        public string WriteRead(int phi, string payload, int Timeout_ms)
        {
            throw new System.NotSupportedException("DeviceStack.IVNServerCallbacks.WriteRead");
        }

        public int GetMasterDeviceClass(int phi)
        {
            return -1;
        }
        public int GetMasterPhi(int phi)
        {
            return phi;
        }
        #endregion
    }
}
