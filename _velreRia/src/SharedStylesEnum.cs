/*
 * Names the shared style keys as enum members with no explicit values, so they number from zero in
 * declaration order (IconLabel 0, StepFrameTitle 19); inserting a member shifts every later
 * number.
 */
namespace _velreRia
{
    /// <summary>
    /// Keys for styles shared between pages.
    /// </summary>
    public enum SharedStylesEnum
    {
        IconLabel,
        TitleLabel,
        SubTitleLabel,
        ValueLabel,
        StatusLabel,
        ChevronImage,
        UnitLabel,
        Button,
        TabbedPage,
        ContentPage,
        CardTitle,
        Frame,
        Entry,
        EntryError,
        SettingList,
        HeaderLabelDark,
        BorderFrame,
        LabelSmall,
        Clickable,
        StepFrameTitle
    }
}
