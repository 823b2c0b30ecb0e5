namespace Peldevio.ossExaktEngine
{
    // Values of a drive unit's roll_on_type in the speaker design xml
    public enum RollOnTypeEnum : uint
    {
        eroNone,
        eroButterworth,
        eroLinkwitzRiley
    }

    // Values of a drive unit's roll_off_type in the speaker design xml
    public enum RollOffTypeEnum : uint
    {
        efoNone,
        efoButterworth,
        efoLinkwitzRiley
    }
}
