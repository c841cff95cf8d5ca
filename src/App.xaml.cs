namespace Compteur {
    public partial class App : System.Windows.Application {
    }
}
