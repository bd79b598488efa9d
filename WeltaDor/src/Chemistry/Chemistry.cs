/*
 * Creates one shared Indigo instance and its renderer, turning on render coloring during type
 * initialization.
 */
using com.epam.indigo;
namespace WeltaDor.Chemistry
{
	public static class Chemistry
	{
		public static Indigo Indigo { get; private set; } = new Indigo();

		public static IndigoRenderer Renderer { get; private set; }
		static Chemistry()
		{
			Renderer = new IndigoRenderer(Indigo);
			Indigo.setOption("render-coloring", true);
		}
	}
}
