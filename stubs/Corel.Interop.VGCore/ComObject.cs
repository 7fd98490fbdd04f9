// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Base of every stand-in object. The add-in also drives the host through `dynamic`, which on the real host goes
// through COM late binding: integers where the typed member takes an enumeration, fewer arguments than the
// declared ones (optional COM parameters), and parameterless methods read like properties (`Shapes.All`).
// The C# binder binds the typed members first; when that fails these overrides bind the same way late binding does.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Corel.Interop.VGCore
{
    public abstract class ComObject : DynamicObject
    {
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var method = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == binder.Name && m.GetParameters().All(p => p.IsOptional));
            result = null;
            if (method == null) return false;
            result = method.Invoke(this, method.GetParameters().Select(p => p.DefaultValue).ToArray());
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var property = GetType().GetProperty(binder.Name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || !TryCoerce(value, property.PropertyType, out object converted)) return false;
            property.SetValue(this, converted);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == binder.Name))
            {
                var parameters = method.GetParameters();
                if (!TryArguments(parameters, args, out object[] converted)) continue;
                result = method.Invoke(this, converted);
                for (int i = 0; i < args.Length; i++) if (parameters[i].ParameterType.IsByRef) args[i] = converted[i];
                return true;
            }
            result = null;
            return false;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length > 0))
            {
                if (!TryArguments(property.GetIndexParameters(), indexes, out object[] converted)) continue;
                result = property.GetValue(this, converted);
                return true;
            }
            result = null;
            return false;
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length > 0 && p.CanWrite))
            {
                if (!TryArguments(property.GetIndexParameters(), indexes, out object[] converted) || !TryCoerce(value, property.PropertyType, out object v)) continue;
                property.SetValue(this, v, converted);
                return true;
            }
            return false;
        }

        static bool TryArguments(ParameterInfo[] parameters, object[] args, out object[] converted)
        {
            converted = new object[parameters.Length];
            if (args.Length > parameters.Length) return false;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!parameters[i].IsOptional) return false;
                    converted[i] = parameters[i].DefaultValue;
                    continue;
                }
                var type = parameters[i].ParameterType;
                if (type.IsByRef) type = type.GetElementType();
                if (!TryCoerce(args[i], type, out converted[i])) return false;
            }
            return true;
        }

        internal static bool TryCoerce(object value, Type type, out object converted)
        {
            converted = value;
            if (value == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(value)) return true;
            try
            {
                if (type.IsEnum && (value is IConvertible) && !(value is string)) { converted = Enum.ToObject(type, Convert.ToInt64(value)); return true; }
                if (type.IsPrimitive && value is IConvertible && !(value is string)) { converted = Convert.ChangeType(value, type); return true; }
            }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            return false;
        }
    }
}
