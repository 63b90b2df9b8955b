// Stand-in for the TypeReferences package (ClassTypeReference, package not available here): a serializable
// reference to a type, kept as its assembly-qualified name.
using System;
using UnityEngine;

namespace TypeReferences
{
    [Serializable]
    public class TypeReference
    {
        [SerializeField] string _typeNameAndAssembly;
        Type type;

        public TypeReference() { }
        public TypeReference(Type type) { Type = type; }
        public TypeReference(string assemblyQualifiedTypeName) { TypeNameAndAssembly = assemblyQualifiedTypeName; }

        public string TypeNameAndAssembly
        {
            get => _typeNameAndAssembly;
            set { _typeNameAndAssembly = value; type = null; }
        }

        public Type Type
        {
            get
            {
                if (type == null && !string.IsNullOrEmpty(_typeNameAndAssembly)) type = Resolve(_typeNameAndAssembly);
                return type;
            }
            set
            {
                type = value;
                _typeNameAndAssembly = value == null ? "" : value.AssemblyQualifiedName;
            }
        }

        static Type Resolve(string name)
        {
            Type t = Type.GetType(name, false);
            if (t != null) return t;
            string plain = name.Split(',')[0].Trim();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = assembly.GetType(plain, false);
                if (t != null) return t;
            }
            return null;
        }

        public static implicit operator Type(TypeReference typeReference) => typeReference?.Type;
        public static implicit operator TypeReference(Type type) => new TypeReference(type);

        public override string ToString() => Type != null ? Type.FullName : "(None)";
    }

    [Serializable]
    public sealed class ClassTypeReference : TypeReference
    {
        public ClassTypeReference() { }
        public ClassTypeReference(Type type) : base(type) { }
        public ClassTypeReference(string assemblyQualifiedTypeName) : base(assemblyQualifiedTypeName) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public abstract class TypeOptionsAttribute : PropertyAttribute
    {
        public bool AllowAbstract { get; set; }
        public bool IncludeAdditionalAssemblies { get; set; }
        public bool ExcludeNone { get; set; }
        public Type[] IncludeTypes { get; set; }
        public Type[] ExcludeTypes { get; set; }

        public virtual bool MatchesRequirements(Type type) => type != null && (AllowAbstract || !type.IsAbstract);
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class InheritsAttribute : TypeOptionsAttribute
    {
        public InheritsAttribute(Type baseType) { BaseType = baseType; }

        public Type BaseType { get; }
        public bool IncludeBaseType { get; set; }

        public override bool MatchesRequirements(Type type)
        {
            if (!base.MatchesRequirements(type)) return false;
            if (type == BaseType) return IncludeBaseType;
            return BaseType == null || BaseType.IsAssignableFrom(type);
        }
    }
}
