using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Synevan.Numeric;
using Synevan.Localize;

namespace Synevan.Shapes
{
	/// <summary>
	/// Represents the common base geometric shape.
	/// </summary>
	public abstract class BaseShape
	{
		/// <summary>
		/// The IDs
		/// </summary>
		protected static readonly Dictionary<Type, int> IDs = new Dictionary<Type, int>();

		/// <summary>
		/// Resets the ID.
		/// </summary>
		public static void ResetID()
		{
			// The counters are static, so this resets them for every shape type.
			IDs.Clear();
		}

		/// <summary>
		/// Updates the ID.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="newID">The ID value.</param>
		public static void UpdateID(Type type, int newID)
		{
			// This overwrites the counter of the type.
			IDs[type] = newID;
		}

		/// <summary>
		/// Gets the bounding box of the shape.
		/// </summary>
		/// <value>The bounding box of the shape.</value>
		[Browsable(false)]
		public abstract Rect Bounds
		{
			get;
			protected set;
		}

		/// <summary>
		/// Gets or sets the shape ID.
		/// </summary>
		/// <value>The shape ID.</value>
		[ReadOnly(true)]
		[LocalizedCategory("Cat_General", "...")]
		[LocalizedDisplayName("Nme_ID", "..")]
		public int ID { get; protected set; }

		/// <summary>
		/// Gets or sets the serialization ID.
		/// </summary>
		/// <value>The serialization ID.</value>
		[Browsable(false)]
		public int SerializationID { get; set; }

		/// <summary>
		/// A function useful in hash tables.
		/// </summary>
		public override int GetHashCode()
		{
			// Built from the same values Equals compares, so equal shapes share a hash. Changing
			// SerializationID changes the hash.
			return (GetType().Name + "_" + SerializationID.ToString(CultureInfo.InvariantCulture)).GetHashCode();
		}

		/// <summary>
		/// Determines whether equal to the specified object.
		/// </summary>
		/// <param name="obj">Object to compare.</param>
		/// <returns>True or false.</returns>
		public override bool Equals(Object obj)
		{
			if (!(obj is BaseShape))
			{
				return false;
			}
			var shape = obj as BaseShape;
			// Types are compared by name, so types of the same name in different namespaces
			// compare equal.
			return GetType().Name == shape.GetType().Name && SerializationID == shape.SerializationID;
		}

		/// <summary>
		/// Prevents a default instance of the <see cref="BaseShape"/> class from being created.
		/// </summary>
		protected BaseShape()
		{
		}
	}

	/// <summary>
	/// Represents a geometric shape that combines others.
	/// </summary>
	public sealed class CombinedShape : SynevanShape
	{
		/// <summary>
		/// Gets the shapes.
		/// </summary>
		/// <value>The shapes.</value>
		[Browsable(false)]
		public IEnumerable<SynevanShape> Shapes { get; private set; }

		/// <summary>
		/// Gets or sets the shape identifier.
		/// </summary>
		/// <value>The shape identifier.</value>
		[Browsable(false)]
		public int ID { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="CombinedShape"/> class.
		/// </summary>
		/// <param name="shapes">The combined shapes.</param>
		public CombinedShape(IEnumerable<SynevanShape> shapes)
		{
			// set the shapes source
			Shapes = shapes;

			// grab the list of features from the shapes to copy to the feature list
			foreach (var shape in Shapes)
				foreach (SynevanFeature feature in ((IEnumerable<object>)shape.Features.Values).Where(f => f is SynevanFeature))
				{
					// if not there, insert a copy of first one
					if (!ContainsFeature(feature.GetType()))
					{
						// Only the first feature of each type is cloned and tied to its shape.
						// Later ones are only compared with it.
						var cpy = (SynevanFeature)feature.Clone();
						cpy.RelatedShape = shape;
						Features.Add(cpy.GetType(), cpy);
					}
					else
					// compare propertygrid content
					{
						var mine = Features[feature.GetType()];
						// Only public writable properties are compared, and ValueOrEnum properties
						// are skipped.
						foreach (var info in feature.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.CanWrite && !(p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(Synevan.Data.ValueOrEnum<>))))
						{
							var browserInfo = info.FirstAttribute<BrowsableAttribute>();
							// A property without BrowsableAttribute counts as browsable.
							if (browserInfo == null || browserInfo.Browsable)
							{
								var myVal = info.GetValue(mine, null);
								var xtraVal = info.GetValue(feature, null);
								// A null on either side makes the merged value null.
								if (myVal == null || xtraVal == null)
								{
									info.SetValue(mine, null, null);
								}
								else if (!myVal.Equals(xtraVal))
								{
									// Differing values are marked as mixed: enum -1, reference
									// null, double NaN, other value types their default. For
									// example widths 2 and 3 give NaN. NaN equals NaN, so a third
									// shape keeps the mark.
									if (info.PropertyType.IsEnum) info.SetValue(mine, -1, null);
									else if (!(info.PropertyType.IsValueType)) info.SetValue(mine, null, null);
									else if (info.PropertyType == typeof(double)) info.SetValue(mine, Double.NaN, null);
									else info.SetValue(mine, Activator.CreateInstance(info.PropertyType), null);
								}
							}
						}
					}
				}
		}

		/// <summary>
		/// This method is not applicable to this class.
		/// </summary>
		public override void ReplaceID(Graph graph, int newID = 0)
		{
		}

		/// <summary>
		/// Checks whether the shape intersects with itself.
		/// </summary>
		/// <returns>True or false.</returns>
		public override bool IsValid()
		{
			// A combined shape always reports itself invalid.
			return false;
		}

		/// <summary>
		/// Turns the object to a string.
		/// </summary>
		/// <returns>Human readable info.</returns>
		public override string ToString()
		{
			return "CombinedShape";
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override double DistanceToPoint(Point point, out Point closest)
		{
			closest = new Point();
			return 0;
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override double[] ProjectPoint(Point point, bool local)
		{
			return null;
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override bool ContainsPoint(Point point, double gap = 0)
		{
			return false;
		}

		/// <summary>
		/// Gets the bounding box of the shape.
		/// </summary>
		/// <value>The bounding box of the shape.</value>
		public override Rect Bounds
		{
			get
			{
				return new Rect();
			}
			protected set
			{
			}
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override bool CoincideWith(SynevanShape other)
		{
			return false;
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override void CheckBox(Box box, bool local = false)
		{
		}

		/// <summary>
		/// Adds the move and drag shapes.
		/// </summary>
		public override void AddMoveShapes(HashSet<SynevanShape> toMove, HashSet<SynevanShape> toDrag,
			HashSet<SynevanShape> given, int dir = 0)
		{
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override Vector Normal(Point point, bool orn = true, bool chkSde = false)
		{
			return new Vector();
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override Vector Inward(Point point)
		{
			return new Vector();
		}

		/// <summary>
		/// This function is not implemented here.
		/// </summary>
		public override SynevanShape Clear()
		{
			return null;
		}

		/// <summary>
		/// Determines whether the specified edge is connected to the shape.
		/// </summary>
		/// <param name="edge">The edge.</param>
		/// <param name="doneShapes">The done shapes.</param>
		/// <returns>True or false.</returns>
		public override bool IsConnectedTo(Edge edge, HashSet<SynevanShape> doneShapes = null)
		{
			return false;
		}

		/// <summary>
		/// Determines whether the specified node is connected to the shape.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="doneShapes">The done shapes.</param>
		/// <returns>True or false.</returns>
		public override bool IsConnectedTo(Node node, HashSet<SynevanShape> doneShapes = null)
		{
			return false;
		}
	}
}
