/*
 * Declares the WPF application class, whose constructor adds no setup.
 */
namespace DalviNor {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// Only the base Application constructor runs here.
        /// </summary>
        public App() {
        }
    }
}
