/*
 * Loads plugins through MEF and lets the window swap them into two content hosts, one for the
 * capture device and one for the analysis application. A fixed id and name table maps names such
 * as FFTModule to the ModuleId metadata the plugins export. CheckModule must run before either
 * select command is used, since composition fills ModulesPurchased, which both the execute and
 * can-execute methods iterate. The window reads the hosted plugins back through the container
 * properties and the two name properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PluginModule.Core;
using PluginModule.Core.MVVM;

namespace WaveformLab
{
    public class WaveWindowViewModel
    {
        #region tag -- Plugin Modules Import Declaration --
        /// <summary>
        /// Fixed lists filled in the constructor; their ids must equal the ModuleId metadata of the
        /// exported plugins for selection by name to work.
        /// </summary>
        private List<ModuleAttribute> _ApplicationModules;
        private List<ModuleAttribute> _DeviceModules;
        /// <summary>
        /// Filled by ComposeParts in CheckModule with every IPlugin export found; Lazy delays
        /// creating a plugin until its Value is read, and each metadata dictionary must carry a
        /// ModuleId key or the lookups below throw.
        /// </summary>
        [ImportMany]
        public Lazy<IPlugin, IDictionary<string, object>>[] ModulesPurchased { get; set; }
        #endregion

        #region tag -- The Plugin Modules Directory Declaration --
        /// <summary>
        /// Scanned by a DirectoryCatalog for plugin assemblies, in addition to this assembly's own
        /// exports.
        /// </summary>
        private string ModuleDirectory = @".\";
        #endregion

        // Resolve Plugins and Populate the Plugin List
        private CompositionContainer _ModuleCompositionContainer;

        // Create collection of plugin types bound to our interface
        // This sample uses this collection to build our tab items
        // and update the main window based on changes
        public List<ModuleAttribute> ApplicationModules { get { return _ApplicationModules; } }
        public List<ModuleAttribute> DeviceModules { get { return _DeviceModules; } }
        
        /// <summary>
        /// Each container hosts one plugin view at a time; the name properties cast its Content to
        /// IPlugin, so only plugin views belong here.
        /// </summary>
        public ContentControl ModuleApplicationContainer { get; set; }
        public ContentControl ModuleDeviceContainer { get; set; }

        public string ModuleApplicationName 
        {
            get
            {
                IPlugin module = (IPlugin)ModuleApplicationContainer.Content;
                // An empty container yields an empty string rather than null.
                if (module == null)
                {
                    return string.Empty;
                }
                return module.ModuleName;
            }
        }

        public string ModuleDeviceName
        {
            get
            {
                IPlugin module = (IPlugin)ModuleDeviceContainer.Content;
                if (module == null)
                {
                    return string.Empty;
                }
                return module.ModuleName;
                
            }
        }

        // module select command
        private ICommand _ModuleApplicationSelectCommand;
        public ICommand ModuleApplicationSelectCommand
        {
            get
            {
                // Created once on first read and reused afterwards; both select commands share the
                // same can-execute check.
                if (_ModuleApplicationSelectCommand == null)
                {
                    _ModuleApplicationSelectCommand = new RelayCommand(ModuleSelectApplicationExecute, CanModuleSelectExecute);
                }
                return _ModuleApplicationSelectCommand;
            }
        }

        // module select command
        private ICommand _ModuleDeviceSelectCommand;
        public ICommand ModuleDeviceSelectCommand
        {
            get
            {
                if (_ModuleDeviceSelectCommand == null)
                {
                    _ModuleDeviceSelectCommand = new RelayCommand(ModuleSelectDeviceExecute, CanModuleSelectExecute);
                }
                return _ModuleDeviceSelectCommand;
            }
        }

        public WaveWindowViewModel()
        {
            // Create collection of plugin types bound to our interface
            // This sample uses this collection to build our tab items
            // and update the main window based on changes
            _ApplicationModules = new List<ModuleAttribute>();
            // Ids 2 and 3 identify the analysis plugins and id 1 the capture device; the window
            // looks these up by name.
            _ApplicationModules.Add(new ModuleAttribute { ModuleId = 2, ModuleName = "FFTModule" });
            _ApplicationModules.Add(new ModuleAttribute { ModuleId = 3, ModuleName = "F2fModule" });

            _DeviceModules = new List<ModuleAttribute>();
            _DeviceModules.Add(new ModuleAttribute { ModuleId = 1, ModuleName = "AudioModule"});
        }

        /// <summary>
        /// Combines this assembly's exports with those of the assemblies in ModuleDirectory, so a
        /// plugin can live in either place.
        /// </summary>
        private CompositionContainer GetModuleContainer()
        {
            // Setup Aggregate Catalog
            var aggregateCatalog = new AggregateCatalog();
            // Setup Catalog for the main window's directory
            var commandCatalog = new AssemblyCatalog(Assembly.GetExecutingAssembly());
            aggregateCatalog.Catalogs.Add(commandCatalog);
            // Setup Catalog for the plugin directory
            var pluginCatalog = new DirectoryCatalog(ModuleDirectory);
            aggregateCatalog.Catalogs.Add(pluginCatalog);

            // Resolve Plugins
            var pluginCompositionContainer = new CompositionContainer(aggregateCatalog);

            return pluginCompositionContainer;
        }
        
        public bool CheckModule()
        {
            // A new container is built on every call and replaces the previous one; a composition
            // failure is shown to the user and reported as false instead of propagating.
            _ModuleCompositionContainer = GetModuleContainer();
        
            try
            {
                _ModuleCompositionContainer.ComposeParts(this);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to Retrieve the Module Attribute");
                return false;
            }

            return true;
        }

        // module select method
        private void ModuleSelectApplicationExecute(object param)
        {
            // Ids are compared as text, so an int param 2 matches metadata 2 whether it was
            // exported as a number or a string; if several exports match, the last UserControl
            // among them ends up hosted.
            foreach (var module in ModulesPurchased)
            {
                if (param.ToString().Equals(module.Metadata["ModuleId"].ToString()))
                {
					// Reading Value creates the plugin on first access; exports that are not
					// UserControls are skipped.
					UserControl userControl = module.Value as UserControl;
                    if(userControl != null)
                    {
                        // Clearing Content first means selecting the control already shown still
                        // detaches and reattaches it.
                        ModuleApplicationContainer.Content = null;
                        ModuleApplicationContainer.Content = userControl;
                    }
                }
            }
        }

        // module select method
        private void ModuleSelectDeviceExecute(object param)
        {
            // Same matching as the application command, but the device container receives the
            // control.
            foreach (var module in ModulesPurchased)
            {
                if (param.ToString().Equals(module.Metadata["ModuleId"].ToString()))
                {
					UserControl userControl = module.Value as UserControl;
                    if(userControl != null)
                    {
                        ModuleDeviceContainer.Content = null;
                        ModuleDeviceContainer.Content = userControl;
                    }
                }
            }
        }

        private bool CanModuleSelectExecute(object param)
        {
            bool ret = false;

            // True as soon as one export's ModuleId text matches param; with no matching export,
            // or no exports at all, the result is false.
            foreach (var module in ModulesPurchased)
            {
                if (param.ToString().Equals(module.Metadata["ModuleId"].ToString()))
                {
                    ret = true;
                    break;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }
    }
}
