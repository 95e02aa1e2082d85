// Stand-in for MaterialDesignThemes (not served here): the primary colours that ParametreView lists.
namespace MaterialDesignColors
{
    public enum PrimaryColor
    {
        Red,
        Pink,
        Purple,
        Indigo,
        Blue,
        Teal,
        Green,
        Orange,
        Brown,
        Grey
    }
}
