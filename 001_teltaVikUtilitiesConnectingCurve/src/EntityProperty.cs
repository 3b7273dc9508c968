/*
 * Copies public instance property values by reflection from one database object to another of a
 * different type. Each readable, writable source property passes its value to a target property
 * with the same name and type that is also readable and writable, except properties of type
 * Point3d. Two objects of the same runtime type cause an ArgumentException. A property setter that
 * throws surfaces as TargetInvocationException, which is caught so that property is skipped.
 */
using System;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.DatabaseServices;

namespace teltaVik.Utilities.ConnectingCurves
{
    class EntityProperty
    {
        /// <summary>
        /// 逆反射をつかった移動属性をコピー
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public static void PropertyCopyTo(DBObject source, DBObject target)
        {
            if (source.GetType()== target.GetType())
            {
                throw new ArgumentException("The same kind!");
            }

            PropertyInfo[] sps = source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            PropertyInfo[] tps = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo pi in sps)
            {
                PropertyInfo tp = tps.FirstOrDefault(p => p.Name == pi.Name && p.PropertyType == pi.PropertyType && p.CanRead && p.CanWrite);
                if (pi.CanRead && pi.CanWrite 
                    && pi.PropertyType.Name != "Point3d" 
                    && tp != null)
                {
                    try
                    {
                        tp.SetValue(target, pi.GetValue(source, null), null);

                    }
                    catch (TargetInvocationException)
                    {
                        //setterがない読み取り専用
                        continue;
                    }
                }
            }
        }
    }
}
