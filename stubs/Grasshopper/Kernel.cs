// Plain stand-in for Grasshopper's Grasshopper.Kernel (the host editor's component kernel).
namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
}
