/*
 * Node of a reaction expression tree: computes its tensor from the shared variable table handed
 * down to it.
 */
using System.Collections.Generic;
using TorchSharp;

namespace WeltaDor.PDEKinetics
{
    public interface IReactionTreeNode
    {
        torch.Tensor Compute();

        void UpdateVariableTable(IDictionary<string, torch.Tensor> valueTable);
    }
}
