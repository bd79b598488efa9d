/*
 * Holds one concentration as a molar value and as mg/ml, parses either from free text with unit
 * prefixes, and formats it back. A molecular weight, given in the text or through MolecularWeight,
 * links the two values. The text form prefers molar when it is set and positive, then mg/ml, else
 * "nan". Conversions to float and double yield the molar value.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace WeltaDor;

public struct ConcentrationTextExpression
{
	/// <summary>
	/// A token is a number, an optional k, m, u, n or p prefix, and a unit of M, gml, g/ml, Da or
	/// %, matched regardless of case.
	/// </summary>
	private static Regex textMatch = new Regex("^(?<number>\\d+(.\\d+)?|(.\\d*))(?<multiplier>[kmunp]?)(?<unit>M|(gml)|(g/ml)|(Da)|(%))$", RegexOptions.IgnoreCase);

	private static char[] unitTexts = new char[4] { 'm', 'u', 'n', 'p' };

	private float _concentration;

	private float _concentrationMgMl;

	public float Concentration
	{
		readonly get
		{
			return _concentration;
		}
		set
		{
			_concentration = value;
		}
	}

	public float ConcentrationMgMl
	{
		readonly get
		{
			return _concentrationMgMl;
		}
		set
		{
			_concentrationMgMl = value;
		}
	}

	/// <summary>
	/// Reading gives mg/ml divided by molar, i.e. g/L per mol/L, which is daltons. Setting NaN
	/// clears both values. Otherwise it fills the missing value from the other, recomputes mg/ml
	/// when both are set, and stores nothing when both are missing.
	/// </summary>
	public float MolecularWeight
	{
		get
		{
			return ConcentrationMgMl / Concentration;
		}
		set
		{
			if (float.IsNaN(value))
			{
				Concentration = float.NaN;
				ConcentrationMgMl = float.NaN;
				return;
			}
			bool concentrationMissing = float.IsNaN(Concentration);
			bool concentrationMgMlMissing = float.IsNaN(ConcentrationMgMl);
			if (!concentrationMissing || !concentrationMgMlMissing)
			{
				if (concentrationMissing)
				{
					Concentration = ConcentrationMgMl / value;
				}
				else
				{
					ConcentrationMgMl = Concentration * value;
				}
			}
		}
	}

	public string ExpressionTest
	{
		get
		{
			// Scales by 1000 until the value reaches 0.1: 0.00005 M is 0.05 mM, then prints as
			// 50.00uM, and anything smaller still ends in pM.
			if (!float.IsNaN(Concentration) && Concentration > 0f)
			{
				float concentration = Concentration;
				if ((double)concentration >= 0.1)
				{
					return concentration.ToString("F2") + "M";
				}
				concentration *= 1000f;
				if ((double)concentration >= 0.1)
				{
					return concentration.ToString("F2") + "mM";
				}
				concentration *= 1000f;
				if ((double)concentration >= 0.1)
				{
					return concentration.ToString("F2") + "uM";
				}
				concentration *= 1000f;
				if ((double)concentration >= 0.1)
				{
					return concentration.ToString("F2") + "nM";
				}
				concentration *= 1000f;
				return concentration.ToString("F2") + "pM";
			}
			if (!float.IsNaN(ConcentrationMgMl) && ConcentrationMgMl > 0f)
			{
				float concentrationMgMl = ConcentrationMgMl;
				if ((double)concentrationMgMl >= 0.1)
				{
					return concentrationMgMl.ToString("F2") + "mg/ml";
				}
				concentrationMgMl *= 1000f;
				if ((double)concentrationMgMl >= 0.1)
				{
					return concentrationMgMl.ToString("F2") + "ug/ml";
				}
				concentrationMgMl *= 1000f;
				if ((double)concentrationMgMl >= 0.1)
				{
					return concentrationMgMl.ToString("F2") + "ng/ml";
				}
				concentrationMgMl *= 1000f;
				return concentrationMgMl.ToString("F2") + "pg/ml";
			}
			return "nan";
		}
		set
		{
			// Lowercasing makes "mM" read as prefix m with unit m.
			string[] tokens = value.ToLower().Split(new char[3] { ' ', ',', '\t' });
			// Both values reset first, and the molecular weight lives only for this parse, so
			// nothing from earlier text carries over.
			Concentration = float.NaN;
			ConcentrationMgMl = float.NaN;
			float molecularWeight = float.NaN;
			foreach (string token in tokens)
			{
				// A failed parse or an unknown prefix drops only that token. Later tokens still
				// apply and overwrite earlier ones with the same unit.
				try
				{
					Match match = textMatch.Match(token);
					if (!match.Success)
					{
						continue;
					}
					float number = float.Parse(match.Groups["number"].ToString(), CultureInfo.InvariantCulture);
					float multiplier = GetMultiplier(match.Groups["multiplier"].ToString());
					if (!(number > 0f))
					{
						continue;
					}
					switch (match.Groups["unit"].ToString().ToLower())
					{
					case "m":
						Concentration = number * multiplier;
						break;
					case "gml":
					case "g/ml":
						// Multiplying g/ml by 1000 gives mg/ml: 1ug/ml is 1e-6 g/ml, stored as
						// 0.001 mg/ml.
						ConcentrationMgMl = number * multiplier * 1000f;
						if (!float.IsNaN(molecularWeight))
						{
							Concentration = ConcentrationMgMl / molecularWeight;
						}
						break;
					case "%":
						// Percent takes no prefix and means grams per 100 ml, so 1% becomes 10
						// mg/ml.
						if (multiplier == 1f)
						{
							ConcentrationMgMl = number * 10f;
							if (!float.IsNaN(molecularWeight))
							{
								Concentration = ConcentrationMgMl / molecularWeight;
							}
						}
						break;
					case "da":
						// Mass and weight tokens give a molar value in either order: "5mg/ml
						// 50kDa" gives 5 / 50000 = 1e-4 M.
						molecularWeight = number * multiplier;
						if (!float.IsNaN(ConcentrationMgMl))
						{
							Concentration = ConcentrationMgMl / molecularWeight;
						}
						break;
					}
				}
				catch
				{
				}
			}
		}
	}

	public ConcentrationTextExpression(float concentration = float.NaN)
	{
		_concentration = float.NaN;
		_concentrationMgMl = float.NaN;
		Concentration = concentration;
	}

	/// <summary>
	/// An empty prefix is 1, and a single k, m, u, n or p maps to its SI factor. Anything else
	/// throws, which the text setter catches.
	/// </summary>
	private float GetMultiplier(string ch)
	{
		if (ch.Length == 0)
		{
			return 1f;
		}
		if (ch.Length == 1)
		{
			switch (ch.ToLower()[0])
			{
			case 'k':
				return 1000f;
			case 'm':
				return 0.001f;
			case 'u':
				return 1E-06f;
			case 'n':
				return 1E-09f;
			case 'p':
				return 1E-12f;
			default:
				throw new InvalidDataException("Invalid Unit");
			}
		}
		throw new InvalidDataException("Invalid Unit");
	}

	public static implicit operator float(ConcentrationTextExpression cte)
	{
		return cte.Concentration;
	}

	public static implicit operator double(ConcentrationTextExpression cte)
	{
		return cte.Concentration;
	}

	public override string ToString()
	{
		return ExpressionTest;
	}
}
