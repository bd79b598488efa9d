/*
 * Marks a property as a report column. ReportTypeReflections sorts columns by ColumnSort, highest
 * first, leaves out properties marked int.MinValue, and heads a column with CustomName when it is
 * not empty, otherwise with the property name.
 */
using System;

namespace WeltaDor.ReportGeneration
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ReportColumnAttribute : Attribute
    {
        public int ColumnSort { get; }

        public string CustomName { get; }

        /// <summary>
        /// The third argument is accepted because SampleSpot.Name passes one; nothing in this code
        /// base reads it.
        /// </summary>
        public ReportColumnAttribute(int columnSort, string customName = "", bool flag = false)
        {
            ColumnSort = columnSort;
            CustomName = customName;
        }
    }
}
