/*
 * Enumerations for message severity, numbered from 1, and for language codes, numbered from 0.
 */
namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
    public enum MessageType
    {
        Info = 1,
        Warning = 2,
        Error = 3
    }

    public enum Language
    {
        de = 0, en = 1, es = 2, fr = 3, it = 4, pt = 5, Unknown = 6
    }
}
