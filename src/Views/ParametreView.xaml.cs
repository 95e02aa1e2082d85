/*
 * A settings window, owned by the main window, for the theme colors and menu visibility. Its view
 * model lists every MaterialDesign primary and secondary color and starts from the colors of the
 * first BundledTheme in the application resources. Each new choice is written back to that theme,
 * and the menu toggle is passed to the main window. Property setters go through SetField, so these
 * side effects run only when a value actually changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;

namespace projetGroupy2Back.Views;

public partial class ParametreView : Window
{
    private readonly Vm _vm;

    public ParametreView()
    {
        InitializeComponent();

        var main = Application.Current?.MainWindow as MainWindow;
        Owner = main;

        _vm = new Vm(main);
        DataContext = _vm;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private sealed class Vm : INotifyPropertyChanged
    {
        private readonly MainWindow? _mainWindow;
        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<PrimaryColor> PrimaryColors { get; }
        public ObservableCollection<SecondaryColor> SecondaryColors { get; }

        private PrimaryColor _selectedPrimaryColor = PrimaryColor.Indigo;
        public PrimaryColor SelectedPrimaryColor
        {
            get => _selectedPrimaryColor;
            set
            {
                if (!SetField(ref _selectedPrimaryColor, value)) return;
                ApplyTheme();
            }
        }

        private SecondaryColor _selectedSecondaryColor = SecondaryColor.DeepOrange;
        public SecondaryColor SelectedSecondaryColor
        {
            get => _selectedSecondaryColor;
            set
            {
                if (!SetField(ref _selectedSecondaryColor, value)) return;
                ApplyTheme();
            }
        }

        private bool _isMenuVisible = true;
        public bool IsMenuVisible
        {
            get => _isMenuVisible;
            set
            {
                if (!SetField(ref _isMenuVisible, value)) return;
                _mainWindow?.SetMenuVisibility(value);
            }
        }

        public Vm(MainWindow? mainWindow)
        {
            _mainWindow = mainWindow;
            PrimaryColors = new ObservableCollection<PrimaryColor>(Enum.GetValues<PrimaryColor>());
            SecondaryColors = new ObservableCollection<SecondaryColor>(Enum.GetValues<SecondaryColor>());

            // Goes through the property rather than the field, so when the main window reports
            // false, SetMenuVisibility(false) is called back on it.
            IsMenuVisible = _mainWindow?.IsMenuVisible ?? true;

            // Searches each top-level merged dictionary and the dictionaries nested in it, and
            // takes the first BundledTheme found.
            var bundledTheme = Application.Current.Resources.MergedDictionaries.SelectMany(md => md.MergedDictionaries.Append(md)).OfType<BundledTheme>().FirstOrDefault();
            if (bundledTheme != null)
            {
                if (bundledTheme.PrimaryColor is { } primary && bundledTheme.SecondaryColor is { } secondary)
                {
                    // Sets the fields, not the properties, so building the view model neither
                    // calls ApplyTheme nor raises notifications. The stored colors are used only
                    // when both are set.
                    _selectedPrimaryColor = primary;
                    _selectedSecondaryColor = secondary;
                }
            }
        }

        private void ApplyTheme()
        {
            var bundledTheme = Application.Current.Resources.MergedDictionaries.SelectMany(md => md.MergedDictionaries.Append(md)).OfType<BundledTheme>().FirstOrDefault();
            // With no BundledTheme, the new selection is kept but nothing changes on screen.
            if (bundledTheme == null) return;

            bundledTheme.PrimaryColor = SelectedPrimaryColor;
            bundledTheme.SecondaryColor = SelectedSecondaryColor;
        }

        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // Equals handles null and boxed enums; returning false tells setters to skip their
            // side effects.
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
