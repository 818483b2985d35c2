/*
 * Holds shared constants: two signer subject names and two named-pipe names.
 */
namespace SessionRecording
{
    public static class GlobalDefine
    {
        /// <summary>
        /// Unlike the pipe names, this field is not readonly, so both the array and its reference
        /// can change at runtime.
        /// </summary>
        public static string[] CitrixSigSubjects = new string[] { "Citrix Systems, Inc.", "ENG Code Signing" };
        public static readonly string SR2CWANamedPipeName = "CTX_SR_BB79B37C-4394-47BD-8E97-0454BF3799C9";
        public static readonly string SR2CEBNamedPipeName = "CTX_SR_07406DFE-648C-4846-85FF-25D30A28A6AE";
    }
}
