/*
 * Provides the Initialize method that SuppressIldasmAttribute's constructor calls; Initialize and
 * both constructors have empty bodies.
 */
namespace RuntimeSupport
{
    internal class StartupStub
    {
        private static bool initialized;

        internal static void Initialize()
        {
        }

        public StartupStub()
        {
        }

        static StartupStub()
        {
        }
    }
}
