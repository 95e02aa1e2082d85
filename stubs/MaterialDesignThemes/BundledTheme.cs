// Stand-in for MaterialDesignThemes (not served here): a ResourceDictionary that holds one brush for the
// primary colour and one for the secondary colour, so that a DynamicResource on either key follows the choice.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf
{
    public class BundledTheme : ResourceDictionary
    {
        private const string PrimaryBrushKey = "PrimaryHueMidBrush";
        private const string SecondaryBrushKey = "SecondaryHueMidBrush";

        // Teinte 500 de chaque couleur de la palette Material.
        private static readonly Dictionary<string, string> Hex = new()
        {
            ["Red"] = "#F44336", ["Pink"] = "#E91E63", ["Purple"] = "#9C27B0", ["Indigo"] = "#3F51B5",
            ["Blue"] = "#2196F3", ["Teal"] = "#009688", ["Green"] = "#4CAF50", ["Lime"] = "#CDDC39",
            ["Amber"] = "#FFC107", ["Orange"] = "#FF9800", ["DeepOrange"] = "#FF5722", ["Brown"] = "#795548",
            ["Grey"] = "#9E9E9E"
        };

        private PrimaryColor? _primaryColor;
        public PrimaryColor? PrimaryColor
        {
            get => _primaryColor;
            set { _primaryColor = value; SetBrush(PrimaryBrushKey, value?.ToString()); }
        }

        private SecondaryColor? _secondaryColor;
        public SecondaryColor? SecondaryColor
        {
            get => _secondaryColor;
            set { _secondaryColor = value; SetBrush(SecondaryBrushKey, value?.ToString()); }
        }

        private void SetBrush(string key, string? colorName)
        {
            if (colorName == null)
            {
                Remove(key);
                return;
            }
            this[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex[colorName]));
        }
    }
}
