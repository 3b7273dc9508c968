/*
 * Copies values by reflection between two database objects of different runtime types, matching
 * public instance properties that share both name and type.
 */
using System;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace teltaVik.Utilities.ConnectingCurves
{
    class EntityProperty
    {
        /// <summary>
        /// Copies all common properties from one object to another.
        /// </summary>
        public static void PropertyCopyTo(DBObject source, DBObject target)
        {
            // Objects of the same runtime type are rejected with an ArgumentException; only
            // objects of differing types go on.
            if (source.GetType() == target.GetType())
            {
                throw new ArgumentException("The same kind!");
            }

            System.Reflection.PropertyInfo[] srcProperties =
                source.GetType().GetProperties(
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance
                );

            System.Reflection.PropertyInfo[] targetProperties =
                target.GetType().GetProperties(
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance
                );

            foreach (System.Reflection.PropertyInfo srcProperty in srcProperties)
            {
                System.Reflection.PropertyInfo targetProperty = System.Linq.Enumerable.FirstOrDefault(targetProperties,
                     (p) => p.Name == srcProperty.Name && p.PropertyType == srcProperty.PropertyType && p.CanRead && p.CanWrite);

                // A property is copied only when it is readable and writable on both sides.
                // Properties whose type is Point3d are left out by type name, so positions are not
                // carried over.
                if ((srcProperty.CanRead) && (srcProperty.CanWrite) && (srcProperty.PropertyType.Name != "Point3d") && targetProperty != null)
                {
                    try
                    {
                        // A setter that throws comes back through reflection as a
                        // TargetInvocationException and is swallowed, so the remaining properties
                        // are still copied.
                        targetProperty.SetValue(target, srcProperty.GetValue(source, null), null);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    { 
                        //Capture and suppress read-only properties so that
                        //reflection doesn't cause an exception.
                    }
                }
            }
        }
    }
}
