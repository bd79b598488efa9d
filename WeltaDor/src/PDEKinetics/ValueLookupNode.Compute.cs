/*
 * Leaf of the reaction tree: a named variable, whose tensor is looked up by name in the table
 * last handed to UpdateVariableTable.
 */
using TorchSharp;

namespace WeltaDor.PDEKinetics
{
	public partial class ValueLookupNode
	{
		internal ValueLookupNode(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Throws when no table has been handed down yet or the table lacks the name.
		/// </summary>
		public torch.Tensor Compute()
		{
			return this.valueTable[this.name];
		}
	}
}
