/*
 * Delegate types that each pass a new web address or web share title as a string.
 */
using System;
using System.Windows.Forms;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public delegate void ChangeWebAddress(String address);
    public delegate void ChangeWebShareTitle(String title);
}
