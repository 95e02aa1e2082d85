// Stand-in for MaterialDesignThemes (not served here): the secondary colours that ParametreView lists.
namespace MaterialDesignColors
{
    public enum SecondaryColor
    {
        Red,
        Pink,
        Purple,
        Indigo,
        Blue,
        Teal,
        Green,
        Lime,
        Amber,
        DeepOrange
    }
}
