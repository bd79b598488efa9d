/*
 * Tree node holding a name and a reference to a shared string-to-tensor table.
 */
using System.Collections.Generic;
using TorchSharp;

namespace WeltaDor.PDEKinetics
{
	public partial class ValueLookupNode : IReactionTreeNode
	{
		public void UpdateVariableTable(IDictionary<string, torch.Tensor> valueTable)
		{
			// Keeps the caller's dictionary reference, not a copy.
			this.valueTable = valueTable;
		}

		private string name;

		private IDictionary<string, torch.Tensor> valueTable;
	}
}
