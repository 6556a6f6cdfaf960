using Xamarin.Forms.Xaml;

// Every XAML file of the app is compiled at build time (XamlC), so binding paths, property
// names and x:Static members are checked by the build.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
