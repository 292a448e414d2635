// Stand-in for Windows token privileges and desktop access (GalleniaEnablePrivilege,
// GalleniaAllowDesktopAccess of the product's native layer): there is nothing to grant here,
// so both report success and the code runs on.
namespace MelneZo
{
    public static unsafe partial class Module1
    {
        public static bool GalleniaEnablePrivilege(sbyte* szPrivilege, bool bEnable)
        {
            return true;
        }

        public static int GalleniaAllowDesktopAccess(int hToken)
        {
            return 1;
        }
    }
}
