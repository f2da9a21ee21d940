// ScalarFunction.cs imports this namespace and uses nothing from it.
namespace Fenviria.TurboDBManaged.Util
{
}
