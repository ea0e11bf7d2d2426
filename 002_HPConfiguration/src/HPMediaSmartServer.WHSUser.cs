using System;
using Microsoft.HomeServer.SDK.Interop.v1;

namespace HPMediaSmartServer
{
    /// <summary>
    /// The home server's user accounts, as the home-server SDK reports them.
    /// </summary>
    public class WHSUser
    {
        public static WHS_UserInfo[] WHSUsers()
        {
            WHSInfoClass whs = new WHSInfoClass();
            whs.Init("WHSUser");
            return whs.GetUserInfo();
        }
    }
}
