// Stand-in for the product's remote deployment engine (mDiscoDeployer.InstallProfiles), which
// installs the client on another machine. Here it fails when the site is not open or the profile
// is not one of the site's, answers NotOnline when the target does not answer a ping, and
// succeeds otherwise, without installing anything.
using System;
using System.Collections;
using System.Net.NetworkInformation;

namespace MelneZo
{
    public partial class mDiscoDeployer
    {
        private const int FAIL = 0, SUCCESS = 1, NOT_ONLINE = 2;

        unsafe public int InstallProfiles(mNetSite site, int profileId, String netName, String path)
        {
            ArrayList profiles = new ArrayList();
            int result;
            if (!site.LoadProfiles(ref profiles) || !profiles.Contains(profileId))
                result = FAIL;
            else if (!Answers(netName))
                result = NOT_ONLINE;
            else
                result = SUCCESS;
            m_discoDeployer->m_lastResult = result;
            return result;
        }

        private static bool Answers(String netName)
        {
            try
            {
                return new Ping().Send(netName).Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
