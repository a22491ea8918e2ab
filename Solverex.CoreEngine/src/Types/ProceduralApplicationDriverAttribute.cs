/*
 * Lets a class or interface carry one driver type name, inherited by subclasses and stored exactly
 * as given.
 */
namespace Solverex.CoreEngine.Types
{
    using System;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true, AllowMultiple = false)]
    public sealed class ProceduralApplicationDriverAttribute : Attribute
    {
        public ProceduralApplicationDriverAttribute(string driverTypeName)
        {
            DriverTypeName = driverTypeName;
        }

        public string DriverTypeName { get; }
    }
}
