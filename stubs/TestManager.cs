// Stand-in for the MFUnitTest runner: runs the [TestMethod] methods of a test class and prints
// each result through Debug.Print.
using System;
using System.Reflection;
using Microsoft.SPOT;

// Imported by one test class, nothing of it used; a type keeps it in scope.
namespace MFUnitTest.UnitTests { public static class Marker { } }

namespace MFUnitTest
{
    public static class TestManager
    {
        public static void RunTest(Type type) { RunTest(type, null); }

        public static void RunTest(Type type, string method)
        {
            object instance = Activator.CreateInstance(type, true);
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!IsTestMethod(m) || (method != null && m.Name != method)) continue;
                Debug.Print("Running " + type.Name + "." + m.Name);
                try
                {
                    m.Invoke(instance, null);
                    Debug.Print("PASSED: " + type.Name + "." + m.Name);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Print("FAILED: " + type.Name + "." + m.Name + ": " + e.InnerException);
                }
            }
        }

        static bool IsTestMethod(MethodInfo m)
        {
            foreach (object a in m.GetCustomAttributes(false))
                if (a.GetType().Name == "TestMethodAttribute") return true;
            return false;
        }
    }
}
