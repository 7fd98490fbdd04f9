// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Base of every stand-in object. The add-in also drives the host through `dynamic`, which on the real host goes
// through COM late binding: integers where the typed member takes an enumeration, fewer arguments than the
// declared ones (optional COM parameters), and parameterless methods read like properties (`Shapes.All`).
// The C# binder binds the typed members first; when that fails these overrides bind the same way late binding does.
using System;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Corel.Interop.VGCore
{
    public abstract class ComObject : DynamicObject
    {
        /// <summary>Late binding hands enumerations back as plain integers (as COM does).</summary>
        public override DynamicMetaObject GetMetaObject(Expression parameter) => new IntegerEnums(base.GetMetaObject(parameter));

        static object EnumAsInteger(object value) => value is Enum ? (object)Convert.ToInt32(value) : value;

        sealed class IntegerEnums : DynamicMetaObject
        {
            static readonly MethodInfo Convert = typeof(ComObject).GetMethod(nameof(EnumAsInteger), BindingFlags.NonPublic | BindingFlags.Static);
            readonly DynamicMetaObject inner;
            public IntegerEnums(DynamicMetaObject inner) : base(inner.Expression, inner.Restrictions, inner.Value) { this.inner = inner; }
            static DynamicMetaObject Fix(DynamicMetaObject result) =>
                result.Expression.Type == typeof(object) ? new DynamicMetaObject(Expression.Call(Convert, result.Expression), result.Restrictions) : result;
            public override DynamicMetaObject BindGetMember(GetMemberBinder binder) => Fix(inner.BindGetMember(binder));
            public override DynamicMetaObject BindInvokeMember(InvokeMemberBinder binder, DynamicMetaObject[] args) => Fix(inner.BindInvokeMember(binder, args));
            public override DynamicMetaObject BindGetIndex(GetIndexBinder binder, DynamicMetaObject[] indexes) => Fix(inner.BindGetIndex(binder, indexes));
            public override DynamicMetaObject BindSetMember(SetMemberBinder binder, DynamicMetaObject value) => inner.BindSetMember(binder, value);
            public override DynamicMetaObject BindSetIndex(SetIndexBinder binder, DynamicMetaObject[] indexes, DynamicMetaObject value) => inner.BindSetIndex(binder, indexes, value);
            public override DynamicMetaObject BindInvoke(InvokeBinder binder, DynamicMetaObject[] args) => inner.BindInvoke(binder, args);
            public override DynamicMetaObject BindConvert(ConvertBinder binder) => inner.BindConvert(binder);
            public override DynamicMetaObject BindBinaryOperation(BinaryOperationBinder binder, DynamicMetaObject arg) => inner.BindBinaryOperation(binder, arg);
            public override DynamicMetaObject BindUnaryOperation(UnaryOperationBinder binder) => inner.BindUnaryOperation(binder);
            public override DynamicMetaObject BindDeleteMember(DeleteMemberBinder binder) => inner.BindDeleteMember(binder);
            public override DynamicMetaObject BindDeleteIndex(DeleteIndexBinder binder, DynamicMetaObject[] indexes) => inner.BindDeleteIndex(binder, indexes);
            public override DynamicMetaObject BindCreateInstance(CreateInstanceBinder binder, DynamicMetaObject[] args) => inner.BindCreateInstance(binder, args);
            public override System.Collections.Generic.IEnumerable<string> GetDynamicMemberNames() => inner.GetDynamicMemberNames();
        }

        /// <summary>Errors of the host reach the add-in as COM errors (E_FAIL).</summary>
        internal static COMException Fail(string message) => new COMException(message, unchecked((int)0x80004005));

        /// <summary>1-based access to a collection; out of range is a host error.</summary>
        internal static T At<T>(System.Collections.Generic.IList<T> list, int index)
        {
            if (index < 1 || index > list.Count) throw Fail("Index " + index + " is out of range (1.." + list.Count + ").");
            return list[index - 1];
        }

        static object Call(Func<object> call)
        {
            try { return call(); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var method = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == binder.Name && m.GetParameters().All(p => p.IsOptional));
            result = null;
            if (method == null) return false;
            result = Call(() => method.Invoke(this, method.GetParameters().Select(p => p.DefaultValue).ToArray()));
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var property = GetType().GetProperty(binder.Name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || !TryCoerce(value, property.PropertyType, out object converted)) return false;
            Call(() => { property.SetValue(this, converted); return null; });
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == binder.Name))
            {
                var parameters = method.GetParameters();
                // The argument names in binder.CallInfo are never consulted, so a named argument
                // fills the next position in order. COM late binding instead matches named
                // arguments to the parameters of the same name.
                if (!TryArguments(parameters, args, out object[] converted)) continue;
                result = Call(() => method.Invoke(this, converted));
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
                result = Call(() => property.GetValue(this, converted));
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
                Call(() => { property.SetValue(this, v, converted); return null; });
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
