/*
 * Declares a contract with a single parameterless method, killApp, returning nothing.
 */
namespace AudioUploader
{
    public interface IClose
    {
        void killApp();
    }
}
