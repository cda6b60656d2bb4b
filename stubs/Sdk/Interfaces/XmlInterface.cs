// Stand-in for the host's Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface: the XML
// requests and responses that cross the COM interface, and the capability trees of a unit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface
{
    public static class XmlInterfaceHelpers
    {
        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }

    public class ConnectParams
    {
        public string IPv4 { get; set; }

        public int ControlPort { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ModelName { get; set; }
    }

    [XmlInclude(typeof(ParamValuePairResponse))]
    public class ParamValuePair
    {
        [XmlAttribute]
        public ParameterType ParamEnum { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        public bool TryGetIntValue(ref int value)
        {
            if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }
    }

    public class ParamValuePairResponse : ParamValuePair
    {
    }

    public class ParamValuePairContainer : List<ParamValuePair>
    {
        public ParamValuePairContainer()
        {
        }

        public ParamValuePairContainer(IEnumerable<ParamValuePair> pairs)
            : base(pairs.Select(pair => new ParamValuePair { ParamEnum = pair.ParamEnum, Value = pair.Value }))
        {
        }

        /// <summary>
        /// Throws when no pair of that type is held.
        /// </summary>
        public ParamValuePair this[ParameterType paramEnum]
        {
            get { return GetPairOfType(paramEnum) ?? throw new KeyNotFoundException(paramEnum.ToString()); }
        }

        public bool Contains(ParameterType paramEnum)
        {
            return GetPairOfType(paramEnum) != null;
        }

        public ParamValuePair GetPairOfType(ParameterType paramEnum)
        {
            return this.FirstOrDefault(pair => pair.ParamEnum == paramEnum);
        }

        public bool TryGetValue(ParameterType paramEnum, out ParamValuePair pair)
        {
            pair = GetPairOfType(paramEnum);
            return pair != null;
        }

        /// <summary>
        /// Stores the value as invariant text; true and false are written in lower case.
        /// </summary>
        public void UpdateOrAdd(ParameterType paramEnum, object value)
        {
            string text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            ParamValuePair pair = GetPairOfType(paramEnum);
            if (pair == null)
            {
                Add(new ParamValuePair { ParamEnum = paramEnum, Value = text });
            }
            else
            {
                pair.Value = text;
            }
        }
    }

    public class Command
    {
        [XmlAttribute]
        public CommandType CommandType { get; set; }

        [XmlAttribute]
        public Guid EntityGuid { get; set; }

        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
    }

    public class SetConfigParams
    {
        [XmlAttribute]
        public Guid EntityGuid { get; set; }

        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
    }

    [XmlInclude(typeof(OnConnectParams))]
    [XmlInclude(typeof(OnGetCapabilities))]
    [XmlInclude(typeof(OnSetConfigParams))]
    [XmlInclude(typeof(OnCommand))]
    public class ResponseParams
    {
        public StatusCode StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class OnConnectParams : ResponseParams
    {
        public Guid UnitGuid { get; set; }
    }

    public class OnGetCapabilities : ResponseParams
    {
        public EntityCaps Caps { get; set; }
    }

    public class OnSetConfigParams : ResponseParams
    {
        public bool StreamNeedsToBeRestarted { get; set; }
    }

    public class OnCommand : ResponseParams
    {
        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
    }

    /// <summary>
    /// A template of an entity and its sub-entities, read from the units configuration file.
    /// </summary>
    public class EntityCapsConfiguration
    {
        public EntityType Type { get; set; }

        public string Name { get; set; }

        public int NumberOfInstances { get; set; } = 1;

        public ParamValuePairContainer Capabilities { get; set; } = new ParamValuePairContainer();

        public ParamValuePairContainer InternalCapabilities { get; set; } = new ParamValuePairContainer();

        public List<EntityCapsConfiguration> SubEntitiesCapsConfiguration { get; set; } = new List<EntityCapsConfiguration>();

        public EntityCapsConfiguration()
        {
        }

        /// <summary>
        /// A deep copy: editing the copy or its children leaves the original as it was.
        /// </summary>
        public EntityCapsConfiguration(EntityCapsConfiguration other)
        {
            Type = other.Type;
            Name = other.Name;
            NumberOfInstances = other.NumberOfInstances;
            Capabilities = new ParamValuePairContainer(other.Capabilities);
            InternalCapabilities = new ParamValuePairContainer(other.InternalCapabilities);
            SubEntitiesCapsConfiguration = other.SubEntitiesCapsConfiguration.Select(child => new EntityCapsConfiguration(child)).ToList();
        }

        public EntityCapsConfiguration GetSubEntityCapsConfiguration(EntityType type)
        {
            return SubEntitiesCapsConfiguration.FirstOrDefault(child => child.Type == type);
        }
    }

    /// <summary>
    /// One entity of a unit as the host sees it: its Guid, its capabilities and its sub-entities.
    /// </summary>
    public class EntityCaps
    {
        public Guid Guid { get; set; }

        public EntityType Type { get; set; }

        public string Name { get; set; }

        public ParamValuePairContainer Capabilities { get; set; } = new ParamValuePairContainer();

        public ParamValuePairContainer InternalParams { get; set; } = new ParamValuePairContainer();

        public List<EntityCaps> SubEntitiesCaps { get; set; } = new List<EntityCaps>();

        [XmlIgnore]
        public EntityCaps ParentCaps { get; set; }

        /// <summary>
        /// Searches the whole tree below this entity; null when no entity has that Guid.
        /// </summary>
        public EntityCaps GetSubEntityCapsFromGuid(Guid guid)
        {
            foreach (EntityCaps child in SubEntitiesCaps)
            {
                EntityCaps found = child.Guid == guid ? child : child.GetSubEntityCapsFromGuid(guid);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
