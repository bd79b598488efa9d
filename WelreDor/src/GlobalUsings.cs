/*
 * Namespaces every file of this project relies on without naming them. System.IO stays out:
 * ArraySelectorAuto.xaml.cs means System.Windows.Shapes.Path by Path.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
