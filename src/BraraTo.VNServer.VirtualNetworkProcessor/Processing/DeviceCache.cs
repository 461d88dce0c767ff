/*
 * Fills the device cache from the lock system manager, walking every locking system and its
 * devices and saving or deleting cache entries by device state. A full load covers all devices and
 * a changed-only load lets saved and removed devices replace their old entries. Reset clears the
 * cache connector and then does a full load, except in standalone mode, where it only asks the
 * connector for its standalone reset. Gateway lists are read straight from the cache connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraraTo.DeviceStack;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.Utilities;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.VirtualNetworkProcessor.Processing
{
    public class DeviceCache : IDeviceCache
    {
        readonly ILockSysMgrConnector _lockSysMgrConnector;
        readonly ICacheConnector _cacheConnector;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceCache" /> class.
        /// </summary>
        /// <param name="lockSysMgrConnector">The lock sys MGR connector.</param>
        /// <param name="cacheConnector">The cache connector.</param>
        public DeviceCache(ILockSysMgrConnector lockSysMgrConnector, ICacheConnector cacheConnector)
        {
            _lockSysMgrConnector = lockSysMgrConnector;
            _cacheConnector = cacheConnector;
        }

        /// <summary>
        /// Resets the device cache.
        /// </summary>
        public void Reset()
        {
            if (!SVStack.IsRunningStandalone)
            {
                _cacheConnector.Reset();
                // False asks the connector for all devices, not only changed ones.
                LoadData(false);
            }
            else
            {
                _cacheConnector.ResetForStandaloneDebugMode();
            }
        }

        /// <summary>
        /// Updates the device cache.
        /// </summary>
        public void Update()
        {
            LoadData(true);
        }

        /// <summary>
        /// Gets all gateways from the device cache.
        /// </summary>
        /// <returns>
        /// An enumeration of locking system devices that represent the gateways.
        /// </returns>
        public IEnumerable<LockingSystemDevice> GetAllGateways()
        {
            return _cacheConnector.GetAllGateways();
        }

        void LoadData(bool changedOnly)
        {
            var contextLogger = Infrastructure.Logger.GetLogger();
            contextLogger.Write(KnownMessage.UpdateDevicesStarted);
            foreach (var lockingSystem in _lockSysMgrConnector.GetLockingSystems())
            {
                foreach (var device in _lockSysMgrConnector.GetDevices(lockingSystem, changedOnly))
                {
                    // Only programmed devices are saved; during a full load devices in any other
                    // state are skipped.
                    if (device.State == DeviceState.Programmed)
                    {
                        if (changedOnly)
                        {
                            // The old entry, matched by identifier, extension and dataset, is
                            // removed first so the save that follows replaces it.
                            _cacheConnector.DeleteLockingSystemDevice(device.Phi, device.PhiExtension, device.Dataset);
                        }
                        // Example: a Lock or CardLock is saved with the flag true; a Gateway is
                        // saved with false.
                        var isWriteToAx = (device.Type == DeviceType.Lock || device.Type == DeviceType.CardLock);
                        try
                        {
                            _cacheConnector.SaveLockingSystemDevice(device, isWriteToAx);
                        }
                        catch (Exception e)
                        {
                            // Wraps the failure with the device's identifier and Id; the exception
                            // stops the whole load, so the success message is not written.
                            throw new ApplicationException(string.Format("Could not save device Phi {0}, Id {1}, error was: {2}.", device.Phi, device.Id, e.Message), e);
                        }
                    }
                    else
                    {
                        if (changedOnly)
                        {
                            // A device that is no longer programmed is removed by locking system
                            // and Id within its type pair, so a Gateway record also matches a
                            // GatewayWithCharger one; other types are left as they are.
                            switch (device.Type)
                            {
                                case DeviceType.Gateway:
                                case DeviceType.GatewayWithCharger:
                                    _cacheConnector.DeleteLockingSystemDevice(device.LockingSystem, device.Id, DeviceType.Gateway, DeviceType.GatewayWithCharger);
                                    break;

                                case DeviceType.Lock:
                                case DeviceType.CardLock:
                                    _cacheConnector.DeleteLockingSystemDevice(device.LockingSystem, device.Id, DeviceType.Lock, DeviceType.CardLock);
                                    break;
                            }
                        }
                     }
                }
            }
            contextLogger.Write(KnownMessage.UpdateDevicesSucceeded);
        }
    }
}
