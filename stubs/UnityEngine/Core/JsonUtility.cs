// Stand-in for UnityEngine.JsonUtility (engine not available here): Unity's serialization rules on top of Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Double,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var serializer = JsonSerializer.Create(settings);
            using (var sw = new StringWriter())
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                // Any object, an array or list included, is written the way Newtonsoft writes it;
                // Unity's JsonUtility supports only a class or struct at the top level and writes
                // {} for a top-level array.
                serializer.Serialize(writer, obj);
                return sw.ToString();
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            try
            {
                // A ScriptableObject type gets a new instance filled from the JSON here; Unity's
                // FromJson rejects every type derived from UnityEngine.Object, ScriptableObject
                // included, and only FromJsonOverwrite can fill one.
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    var so = ScriptableObject.CreateInstance(type);
                    FromJsonOverwrite(json, so);
                    return so;
                }
                return JsonConvert.DeserializeObject(json, type, settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            try { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // Fields only: public or [SerializeField], not [NonSerialized], of types Unity serializes; base class fields first.
        sealed class UnityContractResolver : DefaultContractResolver
        {
            static readonly ObjectReferenceConverter objectConverter = new ObjectReferenceConverter();

            protected override JsonContract CreateContract(Type objectType)
            {
                JsonContract contract = base.CreateContract(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    contract.OnSerializingCallbacks.Add((o, c) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, c) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (typeof(Object).IsAssignableFrom(objectType)) contract.DefaultCreator = null;
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                var props = new List<JsonProperty>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!SerializationRules.IsSerializedField(f)) continue;
                        JsonProperty p = CreateProperty(f, memberSerialization);
                        p.PropertyName = f.Name;
                        p.Readable = true;
                        p.Writable = true;
                        p.Ignored = false;
                        p.ValueProvider = new NonNullValueProvider(f);
                        if (typeof(Object).IsAssignableFrom(f.FieldType)) p.Converter = objectConverter;
                        else if (SerializationRules.ElementType(f.FieldType) is Type et && typeof(Object).IsAssignableFrom(et)) p.ItemConverter = objectConverter;
                        props.RemoveAll(x => x.PropertyName == p.PropertyName);
                        props.Add(p);
                        foreach (var old in f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>())
                        {
                            JsonProperty alias = CreateProperty(f, memberSerialization);
                            alias.PropertyName = old.oldName;
                            alias.Readable = false;
                            alias.Writable = true;
                            alias.Ignored = false;
                            alias.ShouldSerialize = _ => false;
                            alias.ValueProvider = p.ValueProvider;
                            alias.Converter = p.Converter;
                            alias.ItemConverter = p.ItemConverter;
                            if (!props.Exists(x => x.PropertyName == alias.PropertyName)) props.Add(alias);
                        }
                    }
                return props;
            }

            protected override JsonConverter ResolveContractConverter(Type objectType) => null;
        }

        // Unity writes no nulls: a null string is "", a null list or array is empty, a null [Serializable] class is a new one.
        sealed class NonNullValueProvider : IValueProvider
        {
            readonly FieldInfo field;
            public NonNullValueProvider(FieldInfo field) { this.field = field; }

            public void SetValue(object target, object value) => field.SetValue(target, value);

            public object GetValue(object target)
            {
                object v = field.GetValue(target);
                if (v != null) return v;
                Type t = field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (typeof(Object).IsAssignableFrom(t)) return null;
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
                if (t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(t);
                return null;
            }
        }

        // Object references are written as {"instanceID":n} like Unity; reading keeps the field's current value.
        sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o != null ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                reader.Skip();
                return existingValue;
            }
        }
    }

    internal static class SerializationRules
    {
        public static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            if (f.Name.Contains("<")) return false;
            return IsSerializableType(f.FieldType);
        }

        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        public static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface) return false;
            Type element = ElementType(t);
            if (element != null) return ElementType(element) == null && IsSerializableType(element);
            if (t.IsGenericTypeDefinition || t.IsAbstract) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
