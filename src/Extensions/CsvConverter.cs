/*
 * Turns a sequence of objects into CSV text with a header row of property names and one line per
 * item. Each line is produced by a formatter compiled from expression trees for the item type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceApp.Extensions
{
    public static class CsvConverter
    {
        /// <summary>
        /// Wraps the array in a list so the IEnumerable overload does the work, with T inferred as
        /// string.
        /// </summary>
        public static string ToCSV<T>(this string[] array)
        {
            return ToCSV(new List<string>(array));
        }

        public static string ToCSV<T>(this IEnumerable<T> list)
        {
            // An empty sequence gives an empty string, not even a header row.
            if (list.Count() == 0) return "";

            Type type = typeof(T);

            // Indexers such as string's Chars take an argument, so they are left out.
            var properties = type.GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToArray();
            var param = Expression.Parameter(type, "x");

            var doublequote = Expression.Constant("\"");
            var doublequoteescape = Expression.Constant("\"\"");
            var comma = Expression.Constant(",");

            // Each property becomes x.Prop.ToString() with every double quote doubled, wrapped in
            // quotes: a value a"b is written as "a""b". A null property value makes that ToString
            // call throw.
            var expressionlist = properties.Select(prop => new { prop, tostringcall = Expression.Call(Expression.Property(param, prop), prop.PropertyType.GetMethod("ToString", new Type[] { })) })
                .Select(k => new { k, replacecall = Expression.Call(k.tostringcall, typeof(string).GetMethod("Replace", new Type[] { typeof(string), typeof(string) }), doublequote, doublequoteescape) })
                .Select(k => Expression.Call(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string), typeof(string) }), doublequote, k.replacecall, doublequote));

            // Joins the quoted fields with commas into one expression. A type with no non-indexer
            // properties leaves nothing to aggregate, and Aggregate throws.
            var aggregate = expressionlist.Aggregate((n1, n2) => Expression.Call(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string), typeof(string) }), n1, comma, n2));

            // Compiled once per call and reused for every item.
            var mapper = Expression.Lambda<Func<T, string>>(aggregate, param).Compile();

            // Header and rows come from the same properties array, so columns line up. Header
            // names are not quoted, and rows are separated by Environment.NewLine.
            return string.Join(",", properties.Select(p => p.Name).ToArray()) + Environment.NewLine + string.Join(Environment.NewLine, list.Select(mapper).ToArray());
        }
    }
}
