/*
 * Exposes an Ensure method whose body is empty, so calling it has no effect.
 */
namespace Artemis
{
    public static class EmbeddedDllResolver
    {
        public static void Ensure()
        {
        }
    }
}
