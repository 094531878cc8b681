/*
 * Reads, writes and tests members of an object by name through reflection, trying a public
 * property first and then an instance field, public or not. Each lookup tries the exact name first
 * and then falls back to the first member whose name matches ignoring case, so "name" finds a
 * property called Name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace VALRELIO.Studio.Metadata.References.PathPattern.PathModel {
    class ReflectHelper {
        public static bool HasProperty(object obj, string propertyName) {
            return GetProperty(obj.GetType(), propertyName)!=null || GetField(obj.GetType(),propertyName)!=null;
        }

        /// <summary>
        /// Returns null both when no member has this name and when the member holds null;
        /// HasProperty tells these two cases apart.
        /// </summary>
        public static object GetPropertyValue(object obj, string propertyName) {
            var type = obj.GetType();
            var prop = GetProperty(type,propertyName);
            if (prop != null) {
                return prop.GetValue(obj, null);
            }
            var field = GetField(type, propertyName);
            if (field != null) {
                return field.GetValue(obj);
            }
            return null;
        }

        /// <summary>
        /// Returns false and changes nothing when neither a property nor a field has this name.
        /// </summary>
        public static bool SetPropertyValue(object obj, string propertyName, object value) {
            var prop = GetProperty(obj.GetType(), propertyName);
            if (prop != null) {
                prop.SetValue(obj, value, null);
                return true;
            }else {
                var field = GetField(obj.GetType(), propertyName);
                if (field != null) {
                    field.SetValue(obj, value);
                    return true;
                }

                return false;
            }
        }

        static PropertyInfo GetProperty(System.Type type, string propertyName) {
            PropertyInfo prop;
            // Any exception from the exact lookup, such as an ambiguous match between same-named
            // properties, is swallowed so that the case-insensitive scan still runs.
            try {
                prop = type.GetProperty(propertyName);
                if (prop != null) {
                    return prop;
                }
            }catch { }
            return type.GetProperties().FirstOrDefault(item => String.Equals(item.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        static FieldInfo GetField(System.Type type, string fieldName) {
            FieldInfo field;
            try {
                field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
                if (field != null) {
                    return field;
                }
            }catch(Exception) { }
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ).FirstOrDefault(fieldInfo => String.Equals(fieldInfo.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
