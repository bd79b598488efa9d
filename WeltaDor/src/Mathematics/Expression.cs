/*
 * Immutable symbolic expression trees over complex numbers, made of constants, named variables,
 * one-argument functions carrying a derivative order, sums, products and equations. The + and *
 * operators fold constants as trees are built, and Derivative applies the sum, product and chain
 * rules by recursion. Resolve substitutes values from a dictionary keyed by subexpressions.
 * Equality and hashing are structural over every field, so separately built but identical trees
 * act as the same dictionary key.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace WeltaDor.Mathematics
{
	public class Expression : IEquatable<Expression>
	{
		/// <summary>
		/// Walks the tree bottom-up: a node already in valueDict becomes its value, and otherwise
		/// its children are resolved and the node is rebuilt through the folding operators. Any
		/// node that folds to a constant is added to valueDict, which cannot collide because this
		/// node was looked up first. Variables not in the dictionary stay symbolic. Example: with
		/// x→2, x * 3 + 1 gives 6 for x * 3 and then 7, and both are cached.
		/// </summary>
		public Expression Resolve(ref Dictionary<Expression, Complex> valueDict)
		{
			if (this.Type == Expression.ExpressionType.Constant)
			{
				return this;
			}
			Complex value;
			if (valueDict.TryGetValue(this, out value))
			{
				return value;
			}
			Expression result = null;
			switch (this.Type)
			{
			case Expression.ExpressionType.Function:
				result = Expression.Function(this.Name, this.Left.Resolve(ref valueDict), this.NDerivative);
				break;
			case Expression.ExpressionType.Add:
				result = this.Left.Resolve(ref valueDict) + this.Right.Resolve(ref valueDict);
				break;
			case Expression.ExpressionType.Multiply:
				result = this.Left.Resolve(ref valueDict) * this.Right.Resolve(ref valueDict);
				break;
			case Expression.ExpressionType.Equation:
				result = Expression.Equation(this.Left.Resolve(ref valueDict), this.Right.Resolve(ref valueDict));
				break;
			}
			// A rebuilt node may match a key even when the original did not, e.g. f(x) resolving
			// to f(2) when f(2) is in the dictionary.
			if (result != null && valueDict.TryGetValue(result, out value))
			{
				return value;
			}
			if (result != null && result.Type == Expression.ExpressionType.Constant)
			{
				valueDict.Add(this, result.ConstantValue);
			}
			return result ?? this;
		}

		public static Expression Function(string name, Expression variable, int derivative = 0)
		{
			return new Expression(name, variable, derivative);
		}

		public static Expression Equation(Expression l, Expression r)
		{
			return new Expression(Expression.ExpressionType.Equation, l, r);
		}

		/// <summary>
		/// Differentiates with respect to the variable named d, and other variables count as
		/// constants. Example: f(x * x) gives f'(x * x) times (x + x), because 1 * x folds to x
		/// inside the product rule.
		/// </summary>
		public Expression Derivative(string d = "x")
		{
			switch (this.Type)
			{
			case Expression.ExpressionType.Constant:
				return 0.0;
			case Expression.ExpressionType.Variable:
				return (this.Name == d) ? 1.0 : 0.0;
			case Expression.ExpressionType.Function:
				return Expression.Function(this.Name, this.Left, this.NDerivative + 1) * this.Left.Derivative(d);
			case Expression.ExpressionType.Add:
				return this.Left.Derivative(d) + this.Right.Derivative(d);
			case Expression.ExpressionType.Multiply:
				return this.Left.Derivative(d) * this.Right + this.Right.Derivative(d) * this.Left;
			case Expression.ExpressionType.Equation:
				return Expression.Equation(this.Left.Derivative(d), this.Right.Derivative(d));
			default:
				// Only reachable for a Type value outside the declared members.
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Folds only when both sides are constants, so 0 + x stays an Add node.
		/// </summary>
		public static Expression operator +(Expression left, Expression right)
		{
			if (left.Type == Expression.ExpressionType.Constant && right.Type == Expression.ExpressionType.Constant)
			{
				return left.ConstantValue + right.ConstantValue;
			}
			return new Expression(Expression.ExpressionType.Add, left, right);
		}

		/// <summary>
		/// Operand order is kept and never rearranged, so 2 * x and x * 2 are different keys for
		/// Resolve.
		/// </summary>
		public static Expression operator *(Expression left, Expression right)
		{
			if (left.Type == Expression.ExpressionType.Constant || right.Type == Expression.ExpressionType.Constant)
			{
				if (left.Type == Expression.ExpressionType.Constant && right.Type == Expression.ExpressionType.Constant)
				{
					return left.ConstantValue * right.ConstantValue;
				}
				if ((left.Type == Expression.ExpressionType.Constant && left.ConstantValue == Complex.Zero) || (right.Type == Expression.ExpressionType.Constant && right.ConstantValue == Complex.Zero))
				{
					return 0.0;
				}
				// A constant factor of one returns the other operand unchanged, so 1 * x is the x
				// node itself.
				if (left.Type == Expression.ExpressionType.Constant && left.ConstantValue == Complex.One)
				{
					return right;
				}
				if (right.Type == Expression.ExpressionType.Constant && right.ConstantValue == Complex.One)
				{
					return left;
				}
			}
			return new Expression(Expression.ExpressionType.Multiply, left, right);
		}

		public static implicit operator Expression(string varName)
		{
			return new Expression(varName);
		}

		public static implicit operator Expression(double val)
		{
			return new Expression(val);
		}

		public static implicit operator Expression(Complex val)
		{
			return new Expression(val);
		}

		/// <summary>
		/// Real constants print only the real part, and functions print one apostrophe per
		/// derivative order, as in f''(x). Sums and products are written without parentheses, so
		/// grouping is not shown.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			switch (this.Type)
			{
			case Expression.ExpressionType.Constant:
				if (this.ConstantValue.Imaginary == 0.0)
				{
					return this.ConstantValue.Real.ToString();
				}
				return this.ConstantValue.ToString();
			case Expression.ExpressionType.Variable:
				return this.Name;
			case Expression.ExpressionType.Function:
				stringBuilder.Append(this.Name);
				for (int i = 0; i < this.NDerivative; i++)
				{
					stringBuilder.Append("'");
				}
				stringBuilder.Append('(');
				stringBuilder.Append(this.Left.ToString());
				stringBuilder.Append(')');
				break;
			case Expression.ExpressionType.Add:
			case Expression.ExpressionType.Multiply:
				stringBuilder.Append(this.Left.ToString());
				stringBuilder.Append(' ');
				stringBuilder.Append((this.Type == Expression.ExpressionType.Add) ? '+' : '*');
				stringBuilder.Append(' ');
				stringBuilder.Append(this.Right.ToString());
				break;
			case Expression.ExpressionType.Equation:
				stringBuilder.Append(this.Left.ToString());
				stringBuilder.Append(" = ");
				stringBuilder.Append(this.Right.ToString());
				break;
			default:
				return "";
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Defaults to Constant, so the parameterless and Complex constructors both give constants.
		/// </summary>
		public readonly Expression.ExpressionType Type = Expression.ExpressionType.Constant;

		public readonly Expression Left;

		public readonly Expression Right;

		/// <summary>
		/// Defaults to one; Function nodes reuse this field to store the derivative order, which
		/// NDerivative reads back from the real part.
		/// </summary>
		public readonly Complex ConstantValue = Complex.One;

		public readonly string Name = "";

		private Expression()
		{
		}

		private Expression(Complex val)
		{
			this.ConstantValue = val;
		}

		private Expression(Expression.ExpressionType type, Expression left, Expression right)
		{
			this.Type = type;
			this.Left = left;
			this.Right = right;
		}

		private Expression(string variableName)
		{
			this.Type = Expression.ExpressionType.Variable;
			this.Name = variableName;
		}

		private Expression(string functionName, Expression dependentVariable, int derivative = 0)
		{
			this.Type = Expression.ExpressionType.Function;
			this.Name = functionName;
			this.Left = dependentVariable;
			this.ConstantValue = derivative;
		}

		public int NDerivative
		{
			get
			{
				return (int)this.ConstantValue.Real;
			}
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as Expression);
		}

		/// <summary>
		/// Compares children recursively, so equality and the hash below cost time proportional to
		/// tree size on every call, including each dictionary lookup in Resolve.
		/// </summary>
		public bool Equals(Expression other)
		{
			return other != null && this.Type == other.Type && EqualityComparer<Expression>.Default.Equals(this.Left, other.Left) && EqualityComparer<Expression>.Default.Equals(this.Right, other.Right) && this.ConstantValue.Equals(other.ConstantValue) && this.Name == other.Name && this.NDerivative == other.NDerivative;
		}

		public override int GetHashCode()
		{
			int hashCode = ((unchecked(1607242846 * -1521134295) + this.Type.GetHashCode()) * -1521134295 + EqualityComparer<Expression>.Default.GetHashCode(this.Left)) * -1521134295 + EqualityComparer<Expression>.Default.GetHashCode(this.Right);
			Complex constantValue = this.ConstantValue;
			return ((hashCode * -1521134295 + constantValue.GetHashCode()) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Name)) * -1521134295 + this.NDerivative.GetHashCode();
		}

		public static bool operator ==(Expression left, Expression right)
		{
			return EqualityComparer<Expression>.Default.Equals(left, right);
		}

		public static bool operator !=(Expression left, Expression right)
		{
			return !(left == right);
		}

		public enum ExpressionType : byte
		{
			Constant = 8,
			Variable = 7,
			Function = 6,
			Add = 5,
			Multiply = 4,
			Equation = 3
		}
	}
}
