// Stand-in for the Indigo toolkit's renderer (com.epam.indigo.IndigoRenderer), written from this
// repo's callers. Structure pictures are drawn by Open Babel (obabel, PNG output), in colour when
// the Indigo option render-coloring is on.
using System;
using System.Collections.Generic;
using System.IO;

namespace com.epam.indigo
{
    public class IndigoRenderer
    {
        private readonly Indigo indigo;

        public IndigoRenderer(Indigo indigo)
        {
            this.indigo = indigo;
        }

        /// <summary>
        /// A PNG picture of the molecule's 2D structure.
        /// </summary>
        public byte[] renderToBuffer(IndigoObject obj)
        {
            if (obj.kind != IndigoObject.Kind.Molecule)
                throw new InvalidOperationException("only molecules are rendered");
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try
            {
                var arguments = new List<string> { "-i" + obj.format, "-O", file };
                if (!indigo.GetBoolOption("render-coloring"))
                    arguments.Add("-xu");
                var (code, _) = ObabelProcess.Run("obabel", arguments, obj.text);
                if (code != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
                    throw new InvalidOperationException("Open Babel could not draw the molecule");
                return File.ReadAllBytes(file);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
