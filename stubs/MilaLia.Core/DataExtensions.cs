// Stand-in for MilaLia.Core (the maker's library, not served as a package): the DataRow and
// DataTable helpers of MilaLia.Core.Extensions.Data.

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace MilaLia.Core.Extensions.Data
{
    public static class DataExtensions
    {
        /// <summary>
        /// The value of column as a string (invariant culture); "" when the column is missing or
        /// the value is null.
        /// </summary>
        public static string Try(this DataRow row, string column)
        {
            object value = Value(row, column);
            if (value == null)
            {
                return "";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value of column converted to T; defaultValue when the column is missing, the value
        /// is null or it does not convert.
        /// </summary>
        public static T Try<T>(this DataRow row, string column, T defaultValue)
        {
            object value = Value(row, column);
            if (value == null)
            {
                return defaultValue;
            }
            object converted;
            if (DataValueConverter.TryConvert(value, typeof(T), out converted))
            {
                return (T)converted;
            }
            return defaultValue;
        }

        /// <summary>
        /// One new T per row, with each public settable property whose name matches a column
        /// (ignoring case) set to that column's value. Null values leave the property as it is;
        /// a value that does not convert to the property's type throws InvalidOperationException.
        /// </summary>
        public static List<T> ToTypedList<T>(this DataTable table) where T : new()
        {
            List<T> list = new List<T>();
            List<KeyValuePair<DataColumn, PropertyInfo>> map = new List<KeyValuePair<DataColumn, PropertyInfo>>();
            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanWrite || property.GetSetMethod() == null || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                int index = table.Columns.IndexOf(property.Name);
                if (index >= 0)
                {
                    map.Add(new KeyValuePair<DataColumn, PropertyInfo>(table.Columns[index], property));
                }
            }

            foreach (DataRow row in table.Rows)
            {
                T item = new T();
                object boxed = item;
                foreach (KeyValuePair<DataColumn, PropertyInfo> pair in map)
                {
                    object value = row[pair.Key];
                    if (value == null || value is DBNull)
                    {
                        continue;
                    }
                    object converted;
                    if (!DataValueConverter.TryConvert(value, pair.Value.PropertyType, out converted))
                    {
                        throw new InvalidOperationException("Column '" + pair.Key.ColumnName + "' value '" + value
                            + "' does not convert to " + typeof(T).Name + "." + pair.Value.Name + " ("
                            + pair.Value.PropertyType.Name + ").");
                    }
                    pair.Value.SetValue(boxed, converted);
                }
                list.Add((T)boxed);
            }
            return list;
        }

        /// <summary>
        /// The distinct non-null values of column as ints, in the order they first appear. Throws
        /// ArgumentException when the table has no such column.
        /// </summary>
        public static IEnumerable<int> Distinct(this DataTable table, string column)
        {
            if (!table.Columns.Contains(column))
            {
                throw new ArgumentException("The table has no column '" + column + "'.", "column");
            }
            List<int> result = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            foreach (DataRow row in table.Rows)
            {
                object value = row[column];
                if (value == null || value is DBNull)
                {
                    continue;
                }
                int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (seen.Add(number))
                {
                    result.Add(number);
                }
            }
            return result;
        }

        /// <summary>
        /// The row's value in column, or null when the row, the column or the value is missing.
        /// </summary>
        static object Value(DataRow row, string column)
        {
            if (row == null || column == null || row.Table == null || !row.Table.Columns.Contains(column))
            {
                return null;
            }
            object value = row[column];
            if (value is DBNull)
            {
                return null;
            }
            return value;
        }
    }

    /// <summary>
    /// Converts a value read from SQLite (long, double, string) to a .NET type.
    /// </summary>
    static class DataValueConverter
    {
        internal static bool TryConvert(object value, Type type, out object result)
        {
            try
            {
                result = Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                result = null;
                return false;
            }
        }
    }
}
