// Stand-in for the SDK's Genetec.UnitDrivers.Base.AbstractUnits: the unit base class and the
// builder that turns a units configuration into the capability tree the host receives.
using System;
using System.Collections.Generic;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Microsoft.Ccr.Core;
using UnitDriverBase;

namespace Genetec.UnitDrivers.Base.AbstractUnits
{
    public class EntityCapsBuilder
    {
        public enum GuidScheme
        {
            Python20GUID,
        }

        public EntityCapsConfiguration Configuration { get; set; }

        /// <summary>
        /// Builds the tree from Configuration: each configuration gives NumberOfInstances entities.
        /// A child's Guid comes from its parent's Guid and its position among all its siblings, so
        /// the same configuration always gives the same Guids.
        /// </summary>
        public EntityCaps BuildEntityCaps(Guid unitGuid, GuidScheme guidScheme, ConnectParams connectParams)
        {
            return Build(Configuration, unitGuid, null);
        }

        private static EntityCaps Build(EntityCapsConfiguration configuration, Guid guid, EntityCaps parent)
        {
            var caps = new EntityCaps()
            {
                Guid = guid,
                Type = configuration.Type,
                Name = configuration.Name,
                Capabilities = new ParamValuePairContainer(configuration.Capabilities),
                InternalParams = new ParamValuePairContainer(configuration.InternalCapabilities),
                ParentCaps = parent,
            };

            int position = 0;
            foreach (EntityCapsConfiguration child in configuration.SubEntitiesCapsConfiguration)
            {
                for (int instance = 0; instance < child.NumberOfInstances; instance++)
                {
                    caps.SubEntitiesCaps.Add(Build(child, CommonGuidHelpers.GuidFrom(0, $"{guid}/{position++}"), caps));
                }
            }
            return caps;
        }
    }

    public abstract class AbstractUnit : CcrServiceBase, IDisposable
    {
        protected readonly DispatcherQueue m_dispatcherQueue;

        public Guid UnitGuid { get; private set; }

        public ConnectParams ConnectParams { get; private set; }

        public EntityCaps Caps { get; set; }

        public EntityCapsBuilder CapsBuilder { get; } = new EntityCapsBuilder();

        protected AbstractUnit(ConnectParams connectParams, Guid guid, IUnitDriverCallbacks driverCallbacks, DispatcherQueue dispatcherQueue)
        {
            ConnectParams = connectParams;
            UnitGuid = guid;
            m_dispatcherQueue = dispatcherQueue;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public abstract IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg);

        public abstract IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams);

        public abstract IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams);

        public abstract IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams);

        public abstract IEnumerator<ITask> DoSendCommand_RebootUnit(ResponseMsg responseMsg, Command sendCommandParams);

        public abstract IEnumerator<ITask> DoSendCommand_Ptz(ResponseMsg responseMsg, Command sendCommandParams);
    }
}
