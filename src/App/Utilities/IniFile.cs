/*
 * Declares IniFile, a class with no fields or behavior beyond its empty constructor.
 */
namespace App.Utilities
{
    public class IniFile
    {                    
        public IniFile()
        { 
        }
    }
}    
