/*
 * Turns any sequence into a DataTable named after the element type, with one column per public
 * property of T and one row per item, the values taken in the same property order as the columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace MilleExtractor
{
    public static class ExtractorExtensionsMethods
    {
        /// <summary>
        /// Convert a collection to a datatable
        /// </summary>
        public static DataTable ToDataTable<T>(this IEnumerable<T> items)
        {
            var tb = new DataTable(typeof(T).Name);

            PropertyInfo[] props = typeof(T).GetProperties();

            // Nullable property types map to their underlying type, because a DataTable column
            // cannot be typed as Nullable<T>; an int? property gives an Int32 column.
            Array.ForEach(props, p =>
              tb.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));

            items.ToList().ForEach(i =>
              tb.Rows.Add(props.Select(p => p.GetValue(i) ?? DBNull.Value).ToArray()));

            return tb;
        }
    }
}
