using System.Windows;

namespace FendeNia;
public partial class App : Application { }
