/*
 * Lists five deployment environment names, ordered from dev to prod.
 */
namespace Update.Enums
{
    public enum AppEnvironment
    {
        dev,
        demo,
        qa,
        stg,
        prod
    }
}
