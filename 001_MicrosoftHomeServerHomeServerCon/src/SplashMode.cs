/*
 * Keeps which splash screen to show as an integer setting named OOBE, read and written through
 * HPConfiguration.RegistryHelper, and maps it to the Modes enum.
 */
namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class SplashMode
    {
        public enum Modes
        {
            UpdateSplash = 0,
            AssistantSplash = 1,
            NoSplash = 2
        }

        public static Modes Mode
        {
            get
            {
                int m;
                Modes retval;
                try
                {
                    m = HPConfiguration.RegistryHelper.GetIntValue("OOBE", 0);
                    // Values 0 and 1 map directly to a mode; any other stored value, such as 2 or
                    // -1, gives NoSplash.
                    switch (m)
                    {
                        case 0:
                            retval = Modes.UpdateSplash;
                            break;
                        case 1:
                            retval = Modes.AssistantSplash;
                            break;
                        default:
                            retval = Modes.NoSplash;
                            break;
                    }
                }
                catch
                {
                    // A failed read falls back to UpdateSplash, the same result as the default 0.
                    retval = Modes.UpdateSplash;
                }
                return retval;
            }

            set
            {
                // Writes the enum's number, which matches the read mapping, so a stored mode reads
                // back unchanged.
                HPConfiguration.RegistryHelper.SetIntValue("OOBE", (int)value);
            }
        }
    }
}
