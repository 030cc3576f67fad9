using Duo;
using DuoUtil.Logger;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DuoUtil.Serialization.Registry {
    /// <summary>
    /// Marks a field or property, private ones too, that takes the registry value ValueName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public abstract class DataMemberRegistryAttribute : Attribute {
        public string ValueName { get; set; }

        internal abstract object Convert(object value, Type memberType);
    }

    /// <summary>
    /// A DWORD, to an int or an enum.
    /// </summary>
    public sealed class DataMemberDwordAttribute : DataMemberRegistryAttribute {
        internal override object Convert(object value, Type memberType) {
            int dword = System.Convert.ToInt32(value);
            return memberType.IsEnum ? Enum.ToObject(memberType, dword) : dword;
        }
    }

    /// <summary>
    /// A DWORD, nonzero for true.
    /// </summary>
    public sealed class DataMemberBoolAttribute : DataMemberRegistryAttribute {
        internal override object Convert(object value, Type memberType) {
            return System.Convert.ToInt32(value) != 0;
        }
    }

    public sealed class DataMemberStringAttribute : DataMemberRegistryAttribute {
        /// <summary>
        /// The value was encrypted by DuoSecretProtection.SaveSecret and is decrypted as it is read,
        /// with the entropy that DuoSecretProtection releases to this signed assembly.
        /// </summary>
        public bool Protected { get; set; }

        internal override object Convert(object value, Type memberType) {
            if (!Protected) {
                return value.ToString();
            }
            byte[] entropy = Encoding.UTF8.GetBytes(new DuoSecretProtection().GetEntropyString());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(System.Convert.FromBase64String((string)value), entropy, DataProtectionScope.LocalMachine));
        }
    }

    /// <summary>
    /// Marks a method (RegistryKey, string keyPath) that runs after the values have been read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OnDeserializedAttribute : Attribute {
    }

    public static class SerializationServices {
        public static void DeserializeObjectNoThrow<T>(string keyPath, out T obj) where T : new() {
            DeserializeObjectNoThrow(keyPath, out obj, default(T));
        }

        /// <summary>
        /// Reads the key's values into existing, or into a new object; HKEY_LOCAL_MACHINE\ is read
        /// through the 64-bit view and HKEY_LOCAL_MACHINE32\ through the 32-bit one. A missing key,
        /// or a value that can't be read, is logged and leaves the member as it was.
        /// </summary>
        public static void DeserializeObjectNoThrow<T>(string keyPath, out T obj, T existing) where T : new() {
            obj = existing != null ? existing : new T();
            try {
                string[] parts = keyPath.Split(new[] { '\\' }, 2);
                if (parts[0] != "HKEY_LOCAL_MACHINE" && parts[0] != "HKEY_LOCAL_MACHINE32") {
                    throw new ArgumentException("Unsupported registry root " + parts[0]);
                }
                RegistryView view = parts[0] == "HKEY_LOCAL_MACHINE32" ? RegistryView.Registry32 : RegistryView.Registry64;
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(parts[1])) {
                    if (key == null) {
                        globalLogger.WriteLine("Registry key {0} not found", keyPath);
                        return;
                    }
                    var callbacks = new List<MethodInfo>();
                    for (Type type = obj.GetType(); type != null; type = type.BaseType) {
                        foreach (MemberInfo member in type.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                            if (member.IsDefined(typeof(OnDeserializedAttribute))) {
                                callbacks.Add((MethodInfo)member);
                            }
                            var attribute = member.GetCustomAttribute<DataMemberRegistryAttribute>();
                            object value = attribute == null ? null : key.GetValue(attribute.ValueName);
                            if (value == null) {
                                continue;
                            }
                            try {
                                var field = member as FieldInfo;
                                if (field != null) {
                                    field.SetValue(obj, attribute.Convert(value, field.FieldType));
                                } else {
                                    var property = (PropertyInfo)member;
                                    property.SetValue(obj, attribute.Convert(value, property.PropertyType));
                                }
                            } catch (Exception e) {
                                globalLogger.WriteLine("Registry value {0} of {1} not read: {2}", attribute.ValueName, keyPath, e.Message);
                            }
                        }
                    }
                    foreach (MethodInfo callback in callbacks) {
                        callback.Invoke(obj, new object[] { key, keyPath });
                    }
                }
            } catch (Exception e) {
                globalLogger.WriteLine("Registry key {0} not read: {1}", keyPath, e);
            }
        }
    }
}
