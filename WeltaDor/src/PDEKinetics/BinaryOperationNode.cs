/*
 * Tree node that combines the tensors computed by two child nodes with a supplied two-argument
 * function.
 */
using System;
using System.Collections.Generic;
using TorchSharp;

namespace WeltaDor.PDEKinetics
{
	public class BinaryOperationNode : IReactionTreeNode
	{
		internal BinaryOperationNode(IReactionTreeNode L, IReactionTreeNode R, Func<torch.Tensor, torch.Tensor, torch.Tensor> O)
		{
			this.LeftNode = L;
			this.RightNode = R;
			this.Operator = O;
		}

		public torch.Tensor Compute()
		{
			// The left child is computed before the right, then both results go to Operator.
			return this.Operator(this.LeftNode.Compute(), this.RightNode.Compute());
		}

		public void UpdateVariableTable(IDictionary<string, torch.Tensor> valueTable)
		{
			// Hands the same table to both subtrees so all nodes below share it.
			this.LeftNode.UpdateVariableTable(valueTable);
			this.RightNode.UpdateVariableTable(valueTable);
		}

		private IReactionTreeNode LeftNode;

		private IReactionTreeNode RightNode;

		private Func<torch.Tensor, torch.Tensor, torch.Tensor> Operator;
	}
}
