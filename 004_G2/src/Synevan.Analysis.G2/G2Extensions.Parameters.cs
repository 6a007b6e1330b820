using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
	public static partial class G2Extensions
	{
		/// <summary>
		/// Checks a parameter against its allowable range at the vertices of the shapes it applies to
		/// (ParameterValid at each point, the first point reports a constant parameter).
		/// </summary>
		/// <param name="param">parameter to check</param>
		/// <param name="stageName">name of the stage, for messages</param>
		/// <param name="parName">name of the parameter, for messages</param>
		/// <param name="parCategory">category of the parameter ("Material" or "Seepage")</param>
		/// <param name="shapes">shapes the parameter applies to</param>
		/// <param name="anlTyp">analysis type of the stage; a stage that only meshes uses no parameter</param>
		/// <param name="progress">progress receiving the messages</param>
		/// <returns>true if the parameter is valid at all points</returns>
		public static bool ParametersValid(this MaterialParameter param, string stageName, string parName, string parCategory, IEnumerable<SynevanShape> shapes, EAnalysisType anlTyp, IAnalysisProgress progress)
		{
			// A stage with analysis type None only meshes, so no parameter is checked and the
			// result is true.
			if (anlTyp == EAnalysisType.None)
				return true;

			bool valid = true;
			// Only the first vertex passes first = true, so a constant parameter that is out of
			// range is reported once instead of at every vertex.
			bool first = true;
			foreach (Point point in GetVertices(shapes))
			{
				// &= still evaluates every point after a failure, so each out-of-range point of a
				// varying parameter gets its own warning.
				valid &= param.ParameterValid(parName, null, stageName, parCategory, point, first, progress);
				first = false;
			}
			return valid;
		}

		/// <summary>
		/// Checks the material parameters of a material (all of them, or the one named <paramref name="parName"/>)
		/// against their allowable ranges at the vertices of the shapes of the material.
		/// </summary>
		/// <param name="material">material to check</param>
		/// <param name="stageName">name of the stage, for messages</param>
		/// <param name="parName">name of the parameter to check, null for all</param>
		/// <param name="parCategory">category of the parameters, null for "Material"</param>
		/// <param name="shapes">shapes of the material</param>
		/// <param name="anlTyp">analysis type of the stage; a stage that only meshes uses no parameter</param>
		/// <param name="progress">progress receiving the messages</param>
		/// <returns>true if all parameters are valid at all points</returns>
		public static bool ParametersValid(this Material material, string stageName, string parName, string parCategory, IEnumerable<SynevanShape> shapes, EAnalysisType anlTyp, IAnalysisProgress progress)
		{
			if (anlTyp == EAnalysisType.None || material.Parameters == null)
				return true;

			bool valid = true;
			// Materialised once so the vertices are not gathered again for every parameter.
			List<Point> points = GetVertices(shapes).ToList();
			var props = ((SynevanParameters)material.Parameters).GetProperties();
			for (int i = 0; i < props.Count; i++)
			{
				// Only properties of type MaterialParameter are checked; a given parName is
				// matched against Name, while messages use DisplayName.
				if (props[i].PropertyType != typeof(MaterialParameter) || (parName != null && props[i].Name != parName))
					continue;
				var prm = props[i].GetValue(props[i].Name) as MaterialParameter;
				if (prm == null)
					continue;
				// Reset for each parameter so each constant parameter reports at most once.
				bool first = true;
				foreach (Point point in points)
				{
					valid &= prm.ParameterValid(props[i].DisplayName, material.Name, stageName, parCategory ?? "Material", point, first, progress);
					first = false;
				}
			}
			return valid;
		}

		/// <summary>
		/// Vertices of the shapes (nodes of faces and edges, position of nodes), each once.
		/// </summary>
		private static IEnumerable<Point> GetVertices(IEnumerable<SynevanShape> shapes)
		{
			// Keyed by node so a node shared by several faces or edges is checked once; the values
			// are unused.
			var nodes = new Dictionary<Node, string>();
			foreach (SynevanShape shape in shapes)
			{
				if (shape is Face)
					nodes = (shape as Face).GetNodes(nodes);
				else if (shape is Edge)
					nodes = (shape as Edge).GetNodes(nodes);
				else if (shape is Node)
					nodes[shape as Node] = null;
			}
			return nodes.Keys.Select(n => n.Position);
		}
	}
}
