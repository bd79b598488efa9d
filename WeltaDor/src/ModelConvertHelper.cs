/*
 * Maps each row of a DataTable onto a new T by copying every column whose name matches a writable
 * public property. String values are trimmed, and DBNull values are skipped, which leaves the
 * property's default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace WeltaDor
{
    /// <summary>
    /// 数据表转实体类辅助类
    /// </summary>
    public class ModelConvertHelper<T> where T : new()
    {
        /// <summary>  
        /// 将DataTable对象转换成List<T>对象集合  
        /// </summary>  
        /// <param name="dt">DataTable对象</param>  
        /// <returns></returns>  
        public static List<T> ConvertToModel(DataTable dt)
        {
            // 定义集合    
            List<T> ts = new List<T>();

            string tempName = "";
            // An empty table gives an empty list.
            foreach (DataRow dr in dt.Rows)
            {
                T t = new T();
                // 获得此模型的公共属性      
                PropertyInfo[] propertys = t.GetType().GetProperties();
                foreach (PropertyInfo pi in propertys)
                {
                    // The DataTable column lookup ignores case, which is how the column saveIndex
                    // fills the property SaveIndex.
                    tempName = pi.Name;  // 检查DataTable是否包含此列    
                    if (dt.Columns.Contains(tempName))
                    {
                        // 判断此属性是否有Setter      
                        if (!pi.CanWrite) continue;
                        var value = dr[tempName];
                        if (value is string)
                            value = value.ToString().Trim();
                        if (value != DBNull.Value)
                            pi.SetValue(t, value, null);
                    }
                }

                ts.Add(t);
            }
            return ts;
        }
    }
}
