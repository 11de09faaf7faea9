/*
 * Converts a loosely typed value to T, first through a matching static TryParse on T and otherwise
 * through Convert.ChangeType, returning the caller's default when either fails.
 */
using System;

namespace PRIRATIX.Device.PLC
{
    public class DataConverter
    {
        /// <summary>转类型,失败返回默认值</summary>
        public static T GetData<T>(object obj, T defaultValue = default)
        {
            if (obj is null || obj == System.DBNull.Value) return defaultValue;

            var type = typeof(T);
            // Only a TryParse whose first parameter is exactly the value's runtime type matches: a
            // string to int finds int.TryParse, but an int to short finds none and goes to
            // ChangeType.
            var tryMethod = type.GetMethod("TryParse",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                System.Type.DefaultBinder,
                new Type[] { obj.GetType(), type.MakeByRefType() },
                new System.Reflection.ParameterModifier[] { new System.Reflection.ParameterModifier(2) });
            if (tryMethod != null)
            {
                var parameters = new object[] { obj, Activator.CreateInstance(type) };
                var success = (Boolean)tryMethod.Invoke(null, parameters);
                if (success) return (T)parameters[1];

                // A failed TryParse returns defaultValue, and so does a failed ChangeType below.
                return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(obj, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
