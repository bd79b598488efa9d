/*
 * Holds one molecule's weight and stock concentration and derives the units from them. Every unit
 * view reads or writes the single mg/ml field, and molar values go through the molecular weight in
 * daltons. Stock volume and weight each fill in the other, or the concentration, from whichever
 * value is known. The working figures give the stock volume to take and a capped volume for serial
 * dilution. Every setter raises change events for all public properties, so bound views refresh
 * together.
 */
using System.ComponentModel;
using System.Reflection;

namespace WeltaDor
{
    public class WorkingMoleculeDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty delegate, so raising the event never meets null, even when no handler
        /// is attached.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler propertyChangedHandle = delegate (object s, PropertyChangedEventArgs e) { };

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                propertyChangedHandle += value;
            }
            remove
            {
                propertyChangedHandle -= value;
            }
        }

        private static System.Collections.Generic.List<string> propertyNames;
        /// <summary>
        /// The public property names are found by reflection on the first call and cached for all
        /// instances. One change then raises an event for every property, since most values depend
        /// on each other.
        /// </summary>
        protected void NotifyPropertyChanged()
        {
            if (propertyNames == null)
            {
                var allP = typeof(WorkingMoleculeDefinition).GetProperties();
                propertyNames = new System.Collections.Generic.List<string>();
                foreach (var item in allP)
                {
                    propertyNames.Add(item.Name);
                }

            }
            foreach (var item in propertyNames)
            {
                propertyChangedHandle?.Invoke(this, new PropertyChangedEventArgs(item));
            }
        }

        public WorkingMoleculeDefinition() { }

        /// <summary>
        /// Both entries are shared static instances, so a change made to one shows up everywhere it
        /// is used.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<WorkingMoleculeDefinition> BuiltInMolecules
        {
            get {
                yield return Antibody;
                yield return BSA;
            }
        }


        string name = "Undefined Molecule";
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// 150 kDa is stored as 150000 Da through MolecularWeight_kDa.
        /// </summary>
        public static readonly WorkingMoleculeDefinition Antibody = new WorkingMoleculeDefinition() { Name = "Antibody", MolecularWeight_kDa = 150 };
        public static readonly WorkingMoleculeDefinition BSA = new WorkingMoleculeDefinition() { Name = "BSA", MolecularWeight_kDa = 66 };

        float molecularWeight_Da = float.NaN;

        public float MolecularWeight_Da
        {
            get
            {
                return molecularWeight_Da;
            }
            set
            {
                molecularWeight_Da = value;
                NotifyPropertyChanged();
            }
        }

        public float MolecularWeight_kDa
        {
            get
            {
                return MolecularWeight_Da / 1000.0f;
            }
            set
            {
                MolecularWeight_Da = value * 1000.0f;
                NotifyPropertyChanged();
            }
        }

        float concentrationMgMl = float.NaN;

        public float ConcentrationMgMl
        {
            get
            {
                return concentrationMgMl;
            }
            set
            {
                concentrationMgMl = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// 1 percent is taken as 10 mg/ml, e.g. 0.5 % gives 5 mg/ml.
        /// </summary>
        public float ConcentrationPercentage
        {
            get
            {
                return ConcentrationMgMl / 10.0f;
            }
            set
            {
                ConcentrationMgMl = value * 10.0f;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// mg/ml equals g/L, so dividing by the weight in daltons gives mol/L. For example, 1.5
        /// mg/ml of a 150000 Da antibody is 1e-5 M, which is 10 µM. With the weight unset (NaN),
        /// the result is NaN.
        /// </summary>
        public float ConcentrationMolar
        {
            get
            {
                return ConcentrationMgMl / MolecularWeight_Da;
            }
            set
            {
                ConcentrationMgMl = value * MolecularWeight_Da;
                NotifyPropertyChanged();
            }
        }
        public float ConcentrationMicroMolar
        {
            get
            {
                return ConcentrationMolar * 1e6f;
            }
            set
            {
                ConcentrationMolar = value / 1e6f;
                NotifyPropertyChanged();
            }
        }

        float stockSolutionVolumeMl = float.NaN;
        public float StockSolutionVolumeMl
        {
            get
            {
                return stockSolutionVolumeMl;
            }
            // A known concentration takes precedence: 2 ml at 5 mg/ml sets the weight to 10 mg.
            // Only when the concentration is NaN does a known weight set it, e.g. 10 mg over 2 ml
            // gives 5 mg/ml.
            set
            {
                stockSolutionVolumeMl = value;
                if (!float.IsNaN(ConcentrationMgMl))
                {
                    stockSolventWeightMg = value * ConcentrationMgMl;
                }
                else if (!float.IsNaN(StockSolventWeightMg))
                {
                    ConcentrationMgMl = StockSolventWeightMg / value;
                }
                NotifyPropertyChanged();
            }
        }

        float stockSolventWeightMg = float.NaN;
        public float StockSolventWeightMg
        {
            get
            {
                return stockSolventWeightMg;
            }
            // Mirrors the volume setter: 10 mg at 5 mg/ml sets the volume to 2 ml. Without a
            // concentration, a known volume derives one.
            set
            {
                stockSolventWeightMg = value;
                if (!float.IsNaN(ConcentrationMgMl))
                {
                    stockSolutionVolumeMl = value / ConcentrationMgMl;
                }
                else if (!float.IsNaN(StockSolutionVolumeMl))
                {
                    ConcentrationMgMl = value / StockSolutionVolumeMl;
                }
                NotifyPropertyChanged();
            }
        }


        float workingConcentrationMicroMolar = float.NaN;
        public float WorkingConcentrationMicroMolar
        {
            get
            {
                return workingConcentrationMicroMolar;
            }
            set
            {
                workingConcentrationMicroMolar = value;
                NotifyPropertyChanged();
            }
        }

        float workingVolumeMl = float.NaN;
        public float WorkingVolumeMl
        {
            get
            {
                return workingVolumeMl;
            }
            set
            {
                workingVolumeMl = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Dilution rule C1·V1 = C2·V2. For example, 1 ml at 1 µM from a 10 µM stock needs 0.1 ml
        /// of stock. The setter solves the same equation for WorkingVolumeMl, so 0.1 ml maps back
        /// to 1 ml.
        /// </summary>
        public float StockVolumeRequired
        {
            get
            {
                return WorkingVolumeMl * WorkingConcentrationMicroMolar / ConcentrationMicroMolar;
            }
            set
            {
                WorkingVolumeMl = value * ConcentrationMicroMolar / WorkingConcentrationMicroMolar;
            }
        }

        float dilutionFinalVolue = float.NaN;
        public float DilutionFinalVolume
        {
            // The value is capped so that it divided by (1 − 1/factor) stays within
            // WorkingVolumeMl. With factor 2 and 1 ml working volume, 0.8 becomes 0.5. The getter
            // applies the cap again and stores it, in case WorkingVolumeMl has changed. A NaN
            // working volume means no cap.
            get
            {
                if(dilutionFinalVolue / (1 - 1/dilutionFactor) > WorkingVolumeMl)
                {
                    dilutionFinalVolue = WorkingVolumeMl * (1 - 1 / dilutionFactor);
                }
                return dilutionFinalVolue;
            }
            set
            {
                dilutionFinalVolue = value;
                if (dilutionFinalVolue / (1 - 1 / dilutionFactor) > WorkingVolumeMl)
                {
                    dilutionFinalVolue = WorkingVolumeMl * (1 - 1 / dilutionFactor);
                }
                NotifyPropertyChanged();
            }
        }
        float dilutionFactor = 2.0f;
        public float DilutionFactor 
        { 
            get { 
                return dilutionFactor; 
            }
            set { 
                dilutionFactor = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Changing this raises no change notification.
        /// </summary>
        float dilutionCount = 2;
        public float DilutionCount 
        { 
            get {
                return dilutionCount; 
            }
            set { 
                dilutionCount = value;
            } 
        }
        /// <summary>
        /// Buffer volume is the working volume less the stock volume. The last line divides the
        /// stored final volume, as capped when it was last set or read, by the dilution factor,
        /// e.g. 0.5 ml at factor 2 gives 0.25 ml.
        /// </summary>
        public string DilutionInstruction {
            get { 
                var sw = new System.IO.StringWriter();
                sw.WriteLine($"Concentration uM\t {WorkingConcentrationMicroMolar}");
                sw.WriteLine($"Buffer Volume ml\t {WorkingVolumeMl - StockVolumeRequired}");
                sw.WriteLine($"Stock Volume ml\t {StockVolumeRequired}");
                sw.WriteLine($"Volume To Next Dilution\t {dilutionFinalVolue/dilutionFactor}");
                return sw.ToString();
            }
        }
    }
}
