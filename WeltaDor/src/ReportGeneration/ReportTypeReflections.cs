/*
 * Chooses which public properties of a type become report columns, sets their order and headers,
 * and reads one object's values. RetieveReportProperties builds the ordered list. GetColumnHeaders
 * and GetEntryObjectArray both walk that same list, so each header lines up with its value by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;

namespace WeltaDor.ReportGeneration
{
    public static class ReportTypeReflections
    {
        public static Object[] GetEntryObjectArray<T>(this IEnumerable < (PropertyInfo, ReportColumnAttribute)> properties, T obj)
        {
            return (from s in properties select s.Item1.GetValue(obj)).ToArray();
        }

        public static string[] GetColumnHeaders(this IEnumerable<(PropertyInfo, ReportColumnAttribute)> properties)
        {
            // The header is CustomName unless there is no attribute or CustomName is empty, in
            // which case the property name is used.
            return (from s in properties select (s.Item2 == null || s.Item2.CustomName == "" ? s.Item1.Name : s.Item2.CustomName)).ToArray();
        }

        public static List<(PropertyInfo, ReportColumnAttribute)> RetieveReportProperties<T>(this T val)
        {
            // Only the static type T is used, not the value's runtime type. Properties declared
            // only on a derived class are therefore left out.
            return RetieveReportProperties<T>();
        }

        public static List<(PropertyInfo, ReportColumnAttribute)> RetieveReportProperties<T>()
        {
            var list = (from s in typeof(T).GetProperties()
                        select (s, s.GetCustomAttribute<ReportColumnAttribute>())).Where
                (s =>
                {
                    if (false == s.Item1.CanRead)
                        return false;
                    // When the attribute is present it decides alone: the property is included
                    // unless ColumnSort is int.MinValue.
                    if (s.Item2 != null)
                    {
                        if (s.Item2.ColumnSort == int.MinValue)
                            return false;
                        else return true;
                    }
                    // Without the attribute, a property must not carry XmlIgnore, must be
                    // writable, and must have a simple TypeCode such as string, number, DateTime
                    // or enum.
                    if (s.Item1.GetCustomAttribute<XmlIgnoreAttribute>() != null)
                        return false;
                    if (false == s.Item1.CanWrite)
                        return false;
                    if (Type.GetTypeCode(s.Item1.PropertyType) == TypeCode.Object)
                        return false;
                    return true;
                }).ToList();
            list.Sort(new Comparison<(PropertyInfo, ReportColumnAttribute)>(
                (x, y) =>
                {
                    // Unattributed properties count as -1, and the comparison is descending. For
                    // example, sorts 5, 0 and unattributed come out in that order. List.Sort is
                    // unstable, so ties may change order.
                    int xsort = -1, ysort = -1;
                    if (x.Item2 != null)
                        xsort = x.Item2.ColumnSort;
                    if (y.Item2 != null)
                        ysort = y.Item2.ColumnSort;

                    return ysort.CompareTo(xsort);
                }
                ));
            return list;
        }

    }
}
