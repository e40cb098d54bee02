/*
 * Holds the login settings of two accounts. They are persisted either as an XML file beside the
 * running assembly or as string values under HKEY_CURRENT_USER\Software\CalendaAppl. The
 * constructor fixes StartUpPath, which every file method prefixes to config.xml. The read methods
 * fill the properties and the save methods write all of them back, with both passwords stored as
 * Base64 of their UTF-8 bytes. Most failures come back as false or a console message, but
 * deleteConfig and existRegistryKey let exceptions through.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Text;
using System.Xml;
using System.IO;

namespace CalendaAppl.UserInfo
{
    class User
    {
        private const string CONFIG_FILE = "config.xml";
        private const string CONFIG_REG = "CalendaAppl";

        private const string GROUP_GOOGLE = "GOOGLE"; 
        private const string GROUP_GROUPWISE = "GROUPWISE"; 

        private const string FIELD_CALNAME = "CALENDAR";
        private const string FIELD_USR = "USR";
        private const string FIELD_EMAIL = "EMAIL";
        private const string FIELD_PWD = "PWD";

        private const string XML_ROOT = "CONFIG";
            
        /// <summary>
        /// Directory of the executing assembly, including its trailing backslash.
        /// </summary>
        private String _startupPath = "";

        // google
        private String _calGoogle = "";
        private String _usrGoogle = "";        
        private String _emailGoogle = "";
        private String _pwdGoogle = "";

        // groupwise
        private String _usrGroupwise = "";
        private String _emailGroupwise = "";
        private String _pwdGroupwise = "";

        public User()
        {
            Assembly task = Assembly.GetExecutingAssembly();
            String startup = task.Location;
            // Cuts after the last backslash, so C:\dir\app.exe gives C:\dir\. A path without a
            // backslash gives an empty string, and config.xml is then resolved against the current
            // directory.
            StartUpPath = startup.Substring(0, startup.LastIndexOf("\\") + 1);

        }

        public String StartUpPath
        {
            get { return _startupPath; }
            set { _startupPath = value; }
        }

        public String CalGoogle
        {
            get { return _calGoogle; }
            set { _calGoogle = value; }
        }

        public String UsrGoogle
        {
            get { return _usrGoogle; }
            set { _usrGoogle = value; }
        }

        public String EmailGoogle
        {
            get { return _emailGoogle; }
            set { _emailGoogle = value; }
        }

        public String PwdGoogle
        {
            get { return _pwdGoogle; }
            set { _pwdGoogle = value; }
        }

        public String UsrGroupwise
        {
            get { return _usrGroupwise; }
            set { _usrGroupwise = value; }
        }

        public String EmailGroupwise
        {
            get { return _emailGroupwise; }
            set { _emailGroupwise = value; }
        }

        public String PwdGroupwise
        {
            get { return _pwdGroupwise; }
            set { _pwdGroupwise = value; }
        }

        /// <summary>
        /// liest Benutzerkonfiguration aus StartUpPath/"config.xml" heraus 
        /// </summary>
        public bool readFromConfig()
        {            
            // A missing file returns false without touching any property.
            if (!System.IO.File.Exists(StartUpPath + CONFIG_FILE))
                return false;

            XmlDocument xd = null;
            try
            {
                xd = new XmlDocument();
                // With no resolver, DTDs or external entities named in the file are not fetched
                // during loading.
                xd.XmlResolver = null;
                xd.Load(this.StartUpPath + CONFIG_FILE);

                // Children of the root are matched by exact, case-sensitive element name. Unknown
                // elements are skipped, and missing ones leave their property unchanged. Any
                // exception, such as malformed XML or a password that is not valid Base64, returns
                // false, possibly after some properties were already set.
                foreach (XmlElement xe in xd.DocumentElement.ChildNodes)
                {
                    if ( xe.Name.Equals(FIELD_CALNAME))
                    { 
                        this.CalGoogle = xe.InnerText;
                    }
                    // google 
                    else if( xe.Name.Equals("USRGOOGLE"))
                    {
                         this.UsrGoogle = xe.InnerText;
                    }                
                    else if (xe.Name.Equals("EMAILGOOGLE"))
                    {
                        this.EmailGoogle = xe.InnerText;
                    }
                    else if (xe.Name.Equals("PWDGOOGLE"))
                    {
                        this.PwdGoogle = Base64StringToString(xe.InnerText);
                    }
                    // groupwise
                    else if (xe.Name.Equals("USRGROUPWISE"))
                    {
                        this.UsrGroupwise = xe.InnerText;
                    }
                    else if (xe.Name.Equals("EMAILGROUPWISE"))
                    {
                        this.EmailGroupwise = xe.InnerText;
                    }
                    else if (xe.Name.Equals("PWDGROUPWISE"))
                    {
                        this.PwdGroupwise = Base64StringToString(xe.InnerText);
                    }
                }
                return true;
            }
            catch ( FileNotFoundException)
            {                
                 
            }
            catch( System.Exception)
            {                
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the whole file from the current properties and overwrites any existing
        /// config.xml. The root gets the namespace "ns-CONFIG", while readFromConfig matches
        /// children by name only.
        /// </summary>
        public bool saveToConfig()
        {            
            XmlDocument xd = null;
            
            try{
                xd = new XmlDocument();
			    xd.AppendChild(xd.CreateNode(System.Xml.XmlNodeType.Element, "", XML_ROOT, "ns-"+XML_ROOT));

                // google
                xd.DocumentElement.AppendChild(createNode(FIELD_CALNAME, this.CalGoogle, xd));
                xd.DocumentElement.AppendChild(createNode("USRGOOGLE",this.UsrGoogle,xd));
                xd.DocumentElement.AppendChild(createNode("EMAILGOOGLE",this.EmailGoogle,xd));
                // Base64StringToString reverses this wrapping when the file is read.
                xd.DocumentElement.AppendChild(createNode("PWDGOOGLE",this.StringToBase64String(this.PwdGoogle),xd));                                
                // groupwise                
                xd.DocumentElement.AppendChild(createNode("USRGROUPWISE", this.UsrGroupwise, xd));
                xd.DocumentElement.AppendChild(createNode("EMAILGROUPWISE", this.EmailGroupwise, xd));
                xd.DocumentElement.AppendChild(createNode("PWDGROUPWISE", this.StringToBase64String(this.PwdGroupwise), xd));
                        
                xd.Save(this.StartUpPath + CONFIG_FILE);
                return true;

            }catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return false;
        }
    
        /// <summary>
        /// Exceptions from File.Delete reach the caller, but a file that does not exist is not an
        /// error.
        /// </summary>
        public void deleteConfig()
        {
            System.IO.File.Delete(StartUpPath + CONFIG_FILE);
        }
     
        /// <summary>
        /// kodiert den String (UTF8-Encoding) als Base64
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        internal String StringToBase64String(string pwd)
        {                  
            // ASCIIEncoding.UTF8 is the inherited Encoding.UTF8, so non-ASCII text survives: "pä"
            // becomes three bytes and thus four Base64 characters. A null pwd throws.
            return System.Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(pwd));
        }

        /// <summary>
        /// dekodiert den Base64-kodierten String
        /// </summary>
        /// <param name="pwd">Base64-kodierter String</param>
        /// <returns></returns>        
        internal String Base64StringToString(string pwd)
        {            
            // Input that is not valid Base64 throws FormatException, which both read methods catch
            // and turn into false.
            return ASCIIEncoding.UTF8.GetString(System.Convert.FromBase64String(pwd));
        }

        /// <summary>
        /// Returns null for a null or empty name or on any exception; a null value gives an element
        /// with no text.
        /// </summary>
        internal XmlNode createNode(String nodeName, String value, XmlDocument xd)
        {
            try
            {
                if (nodeName == null || nodeName.Length <= 0)
                    return null;

                XmlElement xe = xd.CreateElement(nodeName);
                if (value != null)
                    xe.InnerText = value;
                return xe;

            }
            catch (System.Exception ex)
            {
                ex.Message.ToString();

            }
            return null;
        }
        
        /// <summary>
        /// prüft auf vorhandensein der Config 
        /// </summary>
        /// <returns></returns>
        public bool existsConfig()
        {            
            return System.IO.File.Exists(StartUpPath + CONFIG_FILE);
        }
        

        /** registry handling **/
        public bool readFromRegistry()
        {
            RegistryKey rk = null;
            try
            {
                // An absent key returns false before anything is opened.
                if (!existRegistryKey())
                    return false;

                rk = Registry.CurrentUser.OpenSubKey("Software\\" + CONFIG_REG);

                // Missing values default to "". A value of a non-string kind fails the cast and
                // makes the method return false, with earlier properties already assigned.
                this.CalGoogle = (String)rk.GetValue(FIELD_CALNAME, "");
                
                this.UsrGoogle = (String)rk.GetValue("USRGOOGLE", "");                
                this.EmailGoogle = (String)rk.GetValue("EMAILGOOGLE", "");                
                this.PwdGoogle = Base64StringToString((String)rk.GetValue("PWDGOOGLE", ""));

                this.UsrGroupwise = (String)rk.GetValue("USRGROUPWISE", "");
                this.EmailGroupwise = (String)rk.GetValue("EMAILGROUPWISE", "");
                this.PwdGroupwise = Base64StringToString((String)rk.GetValue("PWDGROUPWISE", ""));

                return true;

            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Releases the handle on success and failure alike.
                if (rk != null) rk.Close();
            }

            return false;
        }
                
        /// <summary>
        /// Hat das die Berechtigung HKEY_CURRENT_USER\Software den Key 'register' zu speichern?
        /// wenn ja, dem User die Informationen neu eintragen, wenn nein, die Eintragungen überspringen.
        /// </summary>
        /// <returns></returns>        
        public bool saveToRegistry()
        {
            RegistryKey rk = null;
            try
            {              
                // Creates the key when absent, otherwise opens it writable. Either way all seven
                // values are rewritten, so a null property throws, and the method prints the
                // message and returns false.
                if (!existRegistryKey())                    
                    rk = Registry.CurrentUser.CreateSubKey("Software\\" + CONFIG_REG, RegistryKeyPermissionCheck.ReadWriteSubTree);
                else
                    rk = Registry.CurrentUser.OpenSubKey("Software\\" + CONFIG_REG, RegistryKeyPermissionCheck.ReadWriteSubTree);
                                
                rk.SetValue(FIELD_CALNAME, this.CalGoogle, RegistryValueKind.String);                
                rk.SetValue("USRGOOGLE", this.UsrGoogle, RegistryValueKind.String);                
                rk.SetValue("EMAILGOOGLE", this.EmailGoogle, RegistryValueKind.String);                
                rk.SetValue("PWDGOOGLE", this.StringToBase64String(this.PwdGoogle), RegistryValueKind.String);                
                
                rk.SetValue("USRGROUPWISE", this.UsrGroupwise, RegistryValueKind.String);
                rk.SetValue("EMAILGROUPWISE", this.EmailGroupwise, RegistryValueKind.String);
                rk.SetValue("PWDGROUPWISE", this.StringToBase64String(this.PwdGroupwise), RegistryValueKind.String);

                return true;
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }            
            finally
            {
                if (rk != null) rk.Close();
            }
            return false;
        }

        public bool existRegistryKey()
        {
            // Opened read-only just to test presence, then closed at once.
            RegistryKey config = Registry.CurrentUser.OpenSubKey("Software\\" + CONFIG_REG);
            if (config == null)
                return false;
            config.Close();
            return true;
        }

        public void deleteRegistryKey()
        {
            RegistryKey rk = null;
            try
            {
                if (existRegistryKey())
                {
                    // The parent key is opened writable because DeleteSubKey removes a child of
                    // the key it is called on. It throws if CalendaAppl has subkeys, and that is
                    // only printed.
                    rk = Registry.CurrentUser.OpenSubKey("Software", true);
                    rk.DeleteSubKey(CONFIG_REG);
                }

            }catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (rk != null) rk.Close();
            }
        }       
    }
}
