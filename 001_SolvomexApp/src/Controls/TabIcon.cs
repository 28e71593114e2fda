namespace Solvomex.App.Controls
{
    /// <summary>Path geometry for the tab bar, drawn with the hero glyph language
    /// (`M … L …` segments) so the tabs and the printer share one family of marks.
    /// Each sits in a 24x24 viewBox.</summary>
    public static class TabIcon
    {
        public const string Status   = "M 2,12 L 6.5,12 L 9.5,5 L 14.5,19 L 17.5,12 L 22,12";
        public const string Printer  = "M 6.5,9 L 6.5,3.5 L 17.5,3.5 L 17.5,9 M 6.5,17.5 L 4,17.5 A 2,2 0 0 1 2,15.5 L 2,11 A 2,2 0 0 1 4,9 L 20,9 A 2,2 0 0 1 22,11 L 22,15.5 A 2,2 0 0 1 20,17.5 L 17.5,17.5 M 6.5,14 L 17.5,14 L 17.5,21 L 6.5,21 Z";
        public const string Settings = "M 3,7 L 11,7 M 15,7 L 21,7 M 13,4.5 L 13,9.5 M 3,17 L 7,17 M 11,17 L 21,17 M 9,14.5 L 9,19.5";
        public const string About    = "M 12,2.5 A 9.5,9.5 0 1 1 11.99,2.5 Z M 12,11 L 12,17 M 12,7.4 L 12,7.6";
        // Cloud outline.
        public const string Cloud    = "M 7,19 L 17.5,19 A 4.5,4.5 0 0 0 18.2,10.05 A 6.2,6.2 0 0 0 6.1,11.2 A 3.9,3.9 0 0 0 7,19 Z";

        public static readonly System.Windows.DependencyProperty DataProperty =
            System.Windows.DependencyProperty.RegisterAttached("Data", typeof(System.Windows.Media.Geometry),
                typeof(TabIcon), new System.Windows.PropertyMetadata(null));
        public static System.Windows.Media.Geometry GetData(System.Windows.DependencyObject o)
            => (System.Windows.Media.Geometry)o.GetValue(DataProperty);
        public static void SetData(System.Windows.DependencyObject o, System.Windows.Media.Geometry v)
            => o.SetValue(DataProperty, v);
    }
}
