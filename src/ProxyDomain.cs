/*
 * Reads node metadata from an assembly file. Deriving from MarshalByRefObject lets a caller in
 * another application domain invoke it through a proxy.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Node_Manager
{
    public class ProxyDomain : MarshalByRefObject
    {
        /// <summary>
        /// Check if the Assembly contains the defined ProcessingNodeAttribute
        /// </summary>
        /// <param name="assemblyPath"></param>
        /// <returns></returns>
        public string[] GetAssembly(string assemblyPath)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyPath);

                // The first type carrying an attribute whose type name is ProcessingNodeAttribute
                // is used. Because matching is by name, the assembly that defines the attribute
                // does not matter.
                if (assembly != null)
                {
                    // Find all types
                    var type = (from types in assembly.GetTypes()
                                where types.GetCustomAttributes().Any(attr => attr.GetType().Name == "ProcessingNodeAttribute")
                                select types).FirstOrDefault();

                    if (type != null)
                    {
                        var attr = (from att in type.GetCustomAttributes()
                                    where att.GetType().Name == "ProcessingNodeAttribute"
                                    select att).FirstOrDefault();

                        // Extract properties
                        object guidValue = attr.GetType().GetProperty("Guid").GetValue(attr, null);
                        // Guid may be exposed as a string or a Guid; any other type leaves it
                        // empty.
                        string guid = "";
                        if (guidValue is string)
                            guid = guidValue as string;
                        else if (guidValue is Guid)
                            guid = ((Guid)guidValue).ToString();
                        // The version pair is joined as text, so MainVersion 3 and MinorVersion 1
                        // give "3.1".
                        int main = (int)attr.GetType().GetProperty("MainVersion").GetValue(attr, null);
                        int minor = (int)attr.GetType().GetProperty("MinorVersion").GetValue(attr, null);

                        return new string[] { guid, $"{main}.{minor}" };
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Each loader exception is logged as a warning, and the method then returns null.
                foreach (Exception loaderException in ex.LoaderExceptions)
                {
                    Log.Warning(loaderException.Message);
                }
            }
            catch(BadImageFormatException ex)
            {
                Log.Warning(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Null means no matching type was found or loading failed.
            return null;
        }
    }
}
