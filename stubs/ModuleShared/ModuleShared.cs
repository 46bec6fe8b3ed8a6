// Stand-in for AMP's module SDK (ModuleShared), which no registry serves: only what srcdsModule uses.
// SettingStore.Set is the host's part of applying a setting (Section.Field=value), which the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ModuleShared
{
    public abstract class SettingStore
    {
        public event Action<string> SettingModified;

        public void Set(string setting)
        {
            var pair = setting.Split('=', 2);
            var names = pair[0].Split('.');
            var section = GetType().GetField(names[0]).GetValue(this);
            var field = section.GetType().GetField(names[1]);
            var type = field.FieldType;
            field.SetValue(section, type.IsEnum ? Enum.Parse(type, pair[1])
                : type == typeof(Dictionary<string, string>) ? pair[1].Split(',').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
                : Convert.ChangeType(pair[1], type));
            SettingModified?.Invoke(pair[0]);
        }
    }

    public abstract class SettingSectionStore { }

    public abstract class WebMethodsBase { }

    public interface IRunningTasksManager { }

    public interface IApplicationWrapper
    {
        void Start();
        void Stop();
    }

    public interface ILogger
    {
        void Info(string message);
    }

    public class ActionResult
    {
        public bool Status { get; private set; }
        public string Reason { get; private set; }
        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult FailureReason(string reason) => new ActionResult { Reason = reason };
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string SessionID { get; set; }
    }

    public static class SelectionSources
    {
        public static List<string> IPSelectionSource(object context, IApplicationWrapper app)
        {
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList();
        }
    }

    public enum SettingType
    {
        IPAddress,
        UDPPort,
        Password,
        UserPassword,
        Combo
    }

    public class WebSettingAttribute : Attribute
    {
        public string Param { get; }

        public WebSettingAttribute(string name, string description, bool hidden = false, string param = "", SettingType type = default,
            string category = "", bool required = false, string placeholder = "", string suffix = "", string prefix = "", string tooltip = "")
        {
            Param = param;
        }

        public WebSettingAttribute(string name, string description, bool hidden, string param, string category,
            string group = "", bool required = false, string placeholder = "", string suffix = "")
        {
            Param = param;
        }
    }

    public class EnumDisplayNameAttribute(string name) : Attribute { }
    public class StringSelectionSourceAttribute(Type type, string method, bool allowCustom, bool multiple) : Attribute { }
    public class RelatedSettingAttribute(string setting) : Attribute { }
    public class ProvisionSettingAttribute(string name, object type, object defaultValue, string label, string format) : Attribute { }
    public class StoreEncryptedAttribute(bool encrypted) : Attribute { }
    public class InsecureAttribute : Attribute { }
    public class InlineActionAttribute(string module, string method, string label, string argument = null) : Attribute { }
    public class JSONMethodAttribute : Attribute { }
    public class UserActionAttribute(string name) : Attribute { }
}
