/*
 * Extension helpers for DataTable: a null-safe test for having rows, and a reflection mapper that
 * turns each row into a new T by copying columns into public properties of the same name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace BRARARIO.Common
{
    public static class DataTableExtension
    {
        /// <summary>
        /// True only for a non-null table with at least one row.
        /// </summary>
        public static bool HasData(this DataTable dt)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Column and property names must match exactly, case included. Unmatched columns are
        /// ignored, and DBNull cells leave the property at its default. T needs a public
        /// parameterless constructor, and a cell whose type cannot be assigned to its property
        /// makes SetValue throw. One object is produced per row, in row order.
        /// </summary>
        public static List<T> List<T>(this DataTable dt)
        {
            //创建一个属性的列表
            List<T> modelList = new List<T>();
            //获得类型的属性属性数据
            List<PropertyInfo> propertiesInfo = new List<PropertyInfo>(typeof(T).GetProperties());
            //遍历DataTable的所有数据行
            foreach (DataRow r in dt.Rows)
            {
                //反射构造出模型泛型的对象
                T model = Activator.CreateInstance<T>();
                //获取每行所有的列
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    //根据datatable列名字查获取属性名数据
                    PropertyInfo propertyInfo = propertiesInfo.Find(p => p.Name == dt.Columns[i].ColumnName);
                    //布尔值，DataTable的字段名和模型字段名是否相同
                    if (propertyInfo != null)
                    {
                        //自动类型转换
                        if (!Convert.IsDBNull(r[i]))
                        {
                            //给对象赋值
                            propertyInfo.SetValue(model, r[i], null);
                        }
                    }
                }
                //加入到泛型的集合列表里
                modelList.Add(model);
            }
            return modelList;
        }
    }
}
