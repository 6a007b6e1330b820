using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using Synevan.Numeric;
using System.ComponentModel;

namespace Synevan.Shapes
{
  /// <summary>
  /// Base for the graph shapes. Lvl maps Node, Edge and Face to 0, 1 and 2. Each shape carries a
  /// Features dictionary keyed by feature type, holding at most one feature per type.
  /// </summary>
  public abstract class SynevanShape : BaseShape
  {
    #region Properties
    
    /// <summary>
    /// Mid Point of the SynevanShape.
    /// </summary>
    [Browsable(false)]
    public Point MidPoint { get; set; }

    /// <summary>
    /// Clone for deep copy of Graph abstract class. This property is used as a means to clone all of the
    /// shapes in a graph.
    /// </summary>
    [Browsable(false)]
    public SynevanShape Clone { get; set; }

    /// <summary>
    /// Grabs the level of the shape within the graph. Node = 0, Edge = 1, Face = 2. -1 For error.
    /// </summary>
    [Browsable(false)]
    [ReadOnly(true)]
    public int Lvl
    {
      get 
      {
        if (this is Node) return 0;
        if (this is Edge) return 1;
        if (this is Face) return 2;
        // Any shape that is none of Node, Edge or Face reports -1.
        return -1;
      }
    }

    /// <summary>
    /// Gets the Dictionary of SynevanFeature's on the SynevanShape. All values of the Dictionary are initialized as objects,
    /// but they should all inherit from SynevanFeature. The Dictionary size property denotes how many features are ON
    /// the SynevanShape. When an SynevanFeature is applied to the SynevanShape, it is added to this Dictionary. When an
    /// SynevanFeature is removed from an SynevanShape, it is removed from the Dictionary. The Key to each Dictionary property
    /// is the type of the SynevanFeature (ex. NameFeature, ExampleFeature, LabelFeature, etc.). This Dictionary is essential
    /// to have the abilities of the SynevanFeature class on each specific SynevanShape. This property is the heart
    /// of the SynevanFeature plugin process.
    /// </summary>
    [TypeConverter(typeof(CollectionConverter))]
    public Dictionary<Type, object> Features { get; private set; }

    #endregion

    #region Constructor/Functions

    /// <summary>
    /// SynevanShape Constructor
    /// </summary>
    protected SynevanShape()
      : base()
    {
      // Features is never null after construction. Only CloneFeaturesFrom with replace replaces
      // it.
      Features = new Dictionary<Type, object>();
    }

    /// <summary>
    /// Assigns each SynevanShape that has been initialized a unique ID, to be stored within the BaseShape level
    /// IDs static Dictionary.
    /// </summary>
    public void AssignID()
    {
      // Counters are kept per concrete runtime type, so IDs are unique only within a type. For
      // example, the first two Nodes get 1 and 2, while the first Edge still gets 1. IDs are never
      // reused.
      Type idKey = GetType();
      int curId;
      if (IDs.TryGetValue(idKey, out curId))
      {
        ++curId;
        IDs[idKey] = curId;
        ID = curId;
      }
      else
      {
        IDs.Add(idKey, 1);
        ID = 1;
      }
    }

    /// <summary>
    /// Determines whether an SynevanShape is inside of another SynevanShape. 
    /// If both SynevanShapes are Node types, then this Node is checked for containing the other's Position.
    /// If both are Edge's, then a function is called to determine ContainsEdge.
    /// If both are Face's, then a function is called to determine ContainsFace.
    /// </summary>
    /// <param name="other">SynevanShape being Asked the question ... This other "IN" Base(this)?</param>
    /// <returns>True if its contained within the SynevanShape</returns>
    public bool Contains(SynevanShape other)
    {
      // Shapes of different runtime types never contain each other, so a Node never contains an
      // Edge.
      if (other == null || GetType() != other.GetType()) return false;
      if (this is Node) return ContainsPoint(((Node)other).Position, 0.0);
      if (this is Edge)
      {
        double par;
        // The parameter reported by ContainsEdge is not needed here and is discarded.
        return ((Edge)this).ContainsEdge((Edge)other, out par);
      }
      if (this is Face) return ((Face)this).ContainsFace((Face)other, true, -1e-8);
      return false;
    }

    /// <summary>
    /// Used to contain the FEATURE BOUNDING POINTS (Not to be confused with the SHAPE Bounding Points).
    /// </summary>
    /// <param name="holes">Boolean set for Faces, to either include holes in the count.</param>
    /// <param name="step">Distance between one bounding point, and the next. Used for Edge/Faces. (Not always subroutine).</param>
    /// <returns>Pointer to a new HashSet of the FEATURE BOUNDING POINTS.</returns>
    public HashSet<Point> BoundingPoints(bool holes = true, double step = 0.0)
    {
      // Step is ignored for a Node. Shapes that are none of the three types return null.
      if (this is Node) return new HashSet<Point>() { ((Node)this).Position };
      else if (this is Edge) return ((Edge)this).BoundingPoints(step);
      else if (this is Face) return ((Face)this).BoundingPoints(holes, step);
      else return null;
    }

    /// <summary>
    /// Clones all SynevanFeatures from one SynevanShape to another. This function is used to carry the old SynevanFeature's over to the
    /// new SynevanShape. An example of usage would be to Clone SynevanFeature's from a selected SynevanShape during graph construction,
    /// over to the new SynevanShape that is rendered when re-rendering the graph.
    /// </summary>
    /// <param name="other">SynevanShape to clone SynevanFeatures from.</param>
    /// <param name="replace">Boolean to reinitialize the Features Dictionary (Replace it)</param>
    public void CloneFeaturesFrom(SynevanShape other, bool replace = false)
    {
      // Without replace, existing entries stay, and Features.Add throws ArgumentException when
      // this shape already holds a feature of a copied type.
      if (replace) Features = new Dictionary<Type, object>();
      if (other != null && other.Features != null)
      {
        foreach (KeyValuePair<Type, Object> type in other.Features)
        {
          // Only keys assignable to SynevanFeature are copied; any other entries in the source
          // dictionary are skipped.
          if (typeof(SynevanFeature).IsAssignableFrom(type.Key))
          {
            Object feature = type.Value;
            if (feature is ICloneable)
            {
              SynevanFeature clonedFeature = ((ICloneable)feature).Clone() as SynevanFeature;
              if (clonedFeature != null)
              {
                // A clone that is not a SynevanFeature is dropped. Values that are not ICloneable
                // are shared by reference between both shapes.
                Features.Add(type.Key, clonedFeature);
                // Rebinding makes the copy belong to this shape rather than to the shape it was
                // cloned from.
                clonedFeature.RelatedShape = this;
              }
            }
            else
            {
              Features.Add(type.Key, feature);
            }
          }
        }
      }
    }

    /// <summary>
    /// Clones the common Features from an IList of SynevanShapes
    /// </summary>
    /// <param name="others">IEnumerable List to go through and clone all common Features from.</param>
    /// <returns>True if the list holds any SynevanShapes.</returns>
    public bool CommonFeaturesFrom(IList<SynevanShape> others)
    {
      // Returns false for a null or empty list without touching Features.
      if (others == null || others.Count == 0) return false;
      // The last shape's feature instances are the ones cloned. A type qualifies when every shape
      // holds it; only presence is checked, not the feature values.
      foreach (KeyValuePair<Type, Object> type in others.Last().Features)
      {
        Type t = type.Key;
        if (typeof(SynevanFeature).IsAssignableFrom(t))
        {
          if (others.All(o => o.ContainsFeature(t)))
          {
            Object feature = type.Value;
            if (feature is ICloneable)
            {
              SynevanFeature commonFeature = ((ICloneable)feature).Clone() as SynevanFeature;
              if (commonFeature != null)
              {
                // The dictionary is not reset first, so a type already on this shape makes Add
                // throw.
                Features.Add(t, commonFeature);
                commonFeature.RelatedShape = this;
              }
            }
            else
            {
              Features.Add(t, feature);
            }
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Determines if:
    ///   two SynevanShapes contain the same SynevanFeatures, with the same parameters. (count = false),
    ///   two SynevanShapes contain the same SynevanFeatures, with the same parameters, and the same SynevanFeature count. (count = true).
    /// </summary>
    /// <param name="other">SynevanShape to compare.</param>
    /// <param name="count">Boolean to determine if SynevanFeature count should be compared as well.</param>
    /// <returns>True if the two SynevanShapes have all the same SynevanFeatures.</returns>
    public bool SameFeatures(SynevanShape other, bool count = false)
    {
      if (other == null) return false;
      var thisFeatures = Features;
      var thatFeatures = other.Features;
      // The count check includes entries whose keys are not feature types, although the loops
      // below skip those entries.
      if (count && thisFeatures.Count != other.Features.Count) return false;
      // Both directions are checked so that a feature present only on the other shape also fails.
      // Value comparison is left to each value's Equals.
      foreach (KeyValuePair<Type, Object> type in thisFeatures)
      {
        if (typeof(SynevanFeature).IsAssignableFrom(type.Key))
        {
          if (!thatFeatures.ContainsKey(type.Key)) return false;
          if (!type.Value.Equals(thatFeatures[type.Key])) return false;
        }
      }
      foreach (KeyValuePair<Type, Object> type in thatFeatures)
      {
        if (typeof(SynevanFeature).IsAssignableFrom(type.Key))
        {
          if (!thisFeatures.ContainsKey(type.Key)) return false;
          if (!type.Value.Equals(thisFeatures[type.Key])) return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Determines whether an SynevanFeature exists on an SynevanShape.
    /// </summary>
    /// <param name="type">Type of SynevanFeature to check exists.</param>
    /// <returns>True if the SynevanFeature exists in the SynevanShapes Features Dictionary.</returns>
    public bool ContainsFeature(Type type)
    {
      // Exact key match only; a feature stored under a subclass key is not found by its base type.
      return Features.ContainsKey(type);
    }

    /// <summary>
    /// Generic function to return the only SynevanFeature requested from the shape. No need to OfType<SynevanFeature>.First().
    /// As that is what this function does.
    /// </summary>
    /// <typeparam name="T">The Type of SynevanFeature requesting.</typeparam>
    /// <returns>The SynevanFeature with Key equal to typeof(T)</returns>
    public T FeatureOfType<T>() where T : SynevanFeature
    {
      // Throws KeyNotFoundException when absent. Use ContainsFeature or SiblingOfType to test
      // first.
      return Features[typeof(T)] as T;
    }

    /// <summary>
    /// Determines whether an SynevanShape contains any SynevanFeatures at all.
    /// </summary>
    /// <returns>True if the shape contains some SynevanFeatures</returns>
    protected bool ContainsSynevanFeature()
    {
      // Tests the values, whereas the other lookups test the keys.
      return Features.Any(featureList => featureList.Value is SynevanFeature);
    }

    /// <summary>
    /// Dertermines whether an SynevanShape contains any features in the provided List.
    /// </summary>
    /// <param name="typLst">List of Features to check if it contains.</param>
    /// <returns>True if it Features a Type found in the provided List.</returns>
    public bool FeaturedWith(List<Type> typLst)
    {
      // A null list means no filter and matches every shape. An empty list matches none.
      if (typLst == null) return true;
      return Features.Keys.Any(t => typLst.Contains(t));
    }

    #region Abstract/Virtual Functions

    /// <summary>
    /// Determines if two lines intersect. This is implemented because of Synevan.Shapes Edge differentiation.
    /// </summary>
    /// <param name="oneBgn">Line One Beginning point.</param>
    /// <param name="oneEnd">Line One Ending point.</param>
    /// <param name="twoBgn">Line Two Beginning point.</param>
    /// <param name="twoEnd">Line Two Ending point.</param>
    /// <param name="onePar">Line One Parameter.</param>
    /// <param name="twoPar">Line Two Parameter.</param>
    /// <param name="numPnt">Number of points the two lines intertwine.</param>
    /// <param name="points">Where on the lines the two points intersect.</param>
    public static void LineLineIntersection(Point oneBgn, Point oneEnd, Point twoBgn, Point twoEnd,
                                            ref double[] onePar, ref double[] twoPar, out int numPnt, Point[] points)
    {
      // Results are written from index 1; index 0 is unused. Arrays need at least 2 slots for a
      // crossing and 5 for collinear overlap. Parameters are not clamped, so callers must check
      // 0..1 themselves.
      Vector oneVec = oneEnd - oneBgn;
      Vector twoVec = twoEnd - twoBgn;
      Vector xVect = oneBgn - twoBgn;
      numPnt = 0;
      // A zero-length segment gives no intersection.
      if (oneVec.Length < 1e-12 || twoVec.Length < 1e-12) return;
      double deter = Vector.Determinant(oneVec, twoVec);
      // Example: (0,0)-(2,0) against (1,-1)-(1,1). Deter = 4, both parameters are 2/4 = 0.5, and
      // the point is (1,0).
      if (Math.Abs(deter) > 1e-12)
      {
        numPnt = 1;
        onePar[1] = Vector.Determinant(twoVec, xVect) / deter;
        twoPar[1] = Vector.Determinant(oneVec, xVect) / deter;
        points[1] = oneBgn + onePar[numPnt] * oneVec;
      }
      else
      {
        // Parallel but not on the same line gives no intersection.
        numPnt = 0;
        deter = Vector.Determinant(oneVec, xVect);
        if (Math.Abs(deter) < 1e-12)
        {
          // Collinear case: each endpoint is projected onto the other line as a signed length
          // ratio. For example, twoBgn (1,0) on (0,0)-(2,0) gives 0.5.
          numPnt = 4;
          xVect = twoBgn - oneBgn;
          onePar[1] = Math.Sign(xVect * oneVec) * xVect.Length / oneVec.Length;
          twoPar[1] = 0.0;
          points[1] = twoBgn;
          xVect = twoEnd - oneBgn;
          onePar[2] = Math.Sign(xVect * oneVec) * xVect.Length / oneVec.Length;
          twoPar[2] = 1.0;
          points[2] = twoEnd;
          xVect = oneBgn - twoBgn;
          onePar[3] = 0.0;
          twoPar[3] = Math.Sign(xVect * twoVec) * xVect.Length / twoVec.Length;
          points[3] = oneBgn;
          xVect = oneEnd - twoBgn;
          onePar[4] = 1.0;
          twoPar[4] = Math.Sign(xVect * twoVec) * xVect.Length / twoVec.Length;
          points[4] = oneEnd;
        }
      }
    }

    /// <summary>
    /// Function to determine what the line and arc this is called on intersect with. (Line/Arc Intersection) 
    /// </summary>
    /// <param name="lneBgn">Beginning point of the Line</param>
    /// <param name="lneEnd">Ending point of the Line</param>
    /// <param name="par">Arc Parameters (Center, Radius, Start, Span)</param>
    /// <param name="lnePar">Line Parameters</param>
    /// <param name="arcPar">Arc Parameters</param>
    /// <param name="numPnt">Number of points the two lines intertwine.</param>
    /// <param name="points">Where on the lines the two points intersect.</param>
    public static void LineArcIntersection(Point lneBgn, Point lneEnd, double[] par, ref double[] lnePar,
                                           ref double[] arcPar, out int numPnt, Point[] points)
    {
      // Par holds the arc as centre x, centre y, radius, start angle and span. A degenerate line
      // or a radius below 1e-12 yields no points.
      numPnt = 0;
      Vector lneVec = lneEnd - lneBgn;
      Vector ctrVec = lneBgn - new Point(par[0], par[1]);
      double lneLgt = lneVec.Length;
      if (lneLgt < 1e-12 || par[2] < 1e-12) return;
      lneVec.Normalize();
      // With lneVec normalised, the distances t along the line solve t² + 2·par0·t + con = 0.
      double par0 = lneVec * ctrVec;
      double con = ctrVec * ctrVec - par[2] * par[2];
      double bkt = par0 * par0 - con;
      // The absolute cross product is the centre's distance from the line. When it equals the
      // radius, the single tangent point is the foot of the perpendicular.
      if (Math.Abs(Math.Abs(Vector.CrossProduct(lneVec, ctrVec)) - par[2]) < 1e-12)
      {
        numPnt = 1;
        lnePar[1] = -par0;
      }
      else if (bkt > 1e-16)
      {
        bkt = Math.Sqrt(bkt);
        numPnt = 2;
        lnePar[1] = -par0 + bkt;
        lnePar[2] = -par0 - bkt;
      }
      for (int pInd = 1; pInd <= numPnt; ++pInd)
      {
        points[pInd] = lneBgn + lnePar[pInd] * lneVec;
        // Converts the distance along the line into the 0..1 segment parameter. Arc parameters are
        // not limited to the arc's span.
        lnePar[pInd] /= lneLgt;
        ctrVec = points[pInd] - new Point(par[0], par[1]);
        arcPar[pInd] = ArcPointParametric(ctrVec, par[3], par[4]);
      }
    }

    /// <summary>
    /// Function to determine what the two arcs this is called on intersect with. (Arc/Arc Intersection) 
    /// </summary>
    /// <param name="arcOne">First arc to compare against the other arc.</param>
    /// <param name="arcTwo">Second</param>
    /// <param name="parOne">Parameters of the first arc.</param>
    /// <param name="parTwo">Parameters of the second arc.</param>
    /// <param name="numPnt">Number of points the two lines intertwine.</param>
    /// <param name="points">Where on the lines the two points intersect.</param>
    public static void ArcArcIntersection(Edge arcOne, Edge arcTwo, ref double[] parOne, ref double[] parTwo,
                                          out int numPnt, Point[] points)
    {
      double[] rot = new double[3];
      Point cOne = arcOne.Center;
      Point cTwo = arcTwo.Center;
      double rOne = arcOne.Radius;
      double rTwo = arcTwo.Radius;
      numPnt = 0;
      var oneTwo = cTwo - cOne;
      // This is NaN when the centres coincide, but only the concentric branch can run then, and it
      // does not use it.
      var unitTransport = oneTwo / oneTwo.Length;
      if (oneTwo.Length < rOne + rTwo - 1e-12 & oneTwo.Length > Math.Abs(rOne - rTwo) + 1e-12)
      {
        // Distance from cOne along the centre line to the common chord. Example: r 5 and 5,
        // centres 8 apart gives dst = 4 and half-chord 3, so the points are (4,∓3) for cOne at the
        // origin.
        var dst = (rOne * rOne - rTwo * rTwo + oneTwo.Length * oneTwo.Length) / 2.0 / oneTwo.Length;
        rot[1] = Math.Sqrt(rOne * rOne - dst * dst);
        rot[2] = -Math.Sqrt(rOne * rOne - dst * dst);
        var mPoint = (Vector)(cOne) + dst * unitTransport;
        var prpTanVc = new Vector(unitTransport.Y, -unitTransport.X);
        numPnt = 2;
        Vector cOVec;
        Vector tOVec;
        for (int pInd = 1; pInd <= numPnt; pInd++)
        {
          points[pInd] = (Point)(mPoint) + rot[pInd] * prpTanVc;
          cOVec = points[pInd] - cOne;
          tOVec = points[pInd] - cTwo;
          parOne[pInd] = ArcPointParametric(cOVec, arcOne.Par[3], arcOne.Par[4]);
          parTwo[pInd] = ArcPointParametric(tOVec, arcTwo.Par[3], arcTwo.Par[4]);
        }
      }
      else if (Math.Abs(oneTwo.Length - (rOne + rTwo)) < 1e-12)
      {
        Vector cOVec;
        Vector tOVec;
        numPnt = 1;
        // Externally tangent: the touching point lies r1 along the centre line.
        points[1] = cOne + unitTransport * rOne;
        cOVec = points[1] - cOne;
        tOVec = points[1] - cTwo;
        parOne[1] = ArcPointParametric(cOVec, arcOne.Par[3], arcOne.Par[4]);
        parTwo[1] = ArcPointParametric(tOVec, arcTwo.Par[3], arcTwo.Par[4]);
      }
      else if (Math.Abs(oneTwo.Length - Math.Abs(rOne - rTwo)) < 1e-12 & oneTwo.Length > 1e-12)
      {
        Vector cOVec;
        Vector tOVec;
        numPnt = 1;
        // Internally tangent: the point lies on the far side of the smaller circle, at distance r1
        // from cOne in either case.
        points[1] = rOne > rTwo ? cOne + unitTransport * (rTwo + oneTwo.Length) : cOne - unitTransport * rOne;
        cOVec = points[1] - cOne;
        tOVec = points[1] - cTwo;
        parOne[1] = ArcPointParametric(cOVec, arcOne.Par[3], arcOne.Par[4]);
        parTwo[1] = ArcPointParametric(tOVec, arcTwo.Par[3], arcTwo.Par[4]);
      }
      else if (oneTwo.Length < 1e-12 & Math.Abs(rOne - rTwo) < 1e-12)
      {
        // Concentric equal circles overlap. Each arc's endpoints are mapped onto the other arc,
        // giving up to four points, so arrays need 5 slots. A full circle contributes no
        // endpoints.
        if (!arcTwo.IsCircle)
        {
          parOne[++numPnt] = arcTwo.Par[3] - arcOne.Par[3];
          // The offset is made non-positive before dividing by the span, the same convention as
          // ArcPointParametric.
          if (parOne[numPnt] > 0) parOne[numPnt] = parOne[numPnt] - 2 * Math.PI;
          parOne[numPnt] /= arcOne.Par[4];
          parTwo[numPnt] = 0.0;
          points[numPnt] = arcTwo.NodBgn.Position;

          // The end angle is wrapped by 2π. C# % keeps the sign of the dividend.
          parOne[++numPnt] = (arcTwo.Par[3] + arcTwo.Par[4]) % (2 * Math.PI) - arcOne.Par[3];
          if (parOne[numPnt] > 0) parOne[numPnt] = parOne[numPnt] - 2 * Math.PI;
          parOne[numPnt] /= arcOne.Par[4];
          parTwo[numPnt] = 1.0;
          points[numPnt] = arcTwo.NodEnd.Position;
        }
        if (!arcOne.IsCircle)
        {
          parTwo[++numPnt] = arcOne.Par[3] - arcTwo.Par[3];
          if (parTwo[numPnt] > 0) parTwo[numPnt] = parTwo[numPnt] - 2 * Math.PI;
          parTwo[numPnt] /= arcTwo.Par[4];
          parOne[numPnt] = 0.0;
          points[numPnt] = arcOne.NodBgn.Position;

          parTwo[++numPnt] = (arcOne.Par[3] + arcOne.Par[4]) % (2 * Math.PI) - arcTwo.Par[3];
          if (parTwo[numPnt] > 0) parTwo[numPnt] = parTwo[numPnt] - 2 * Math.PI;
          parTwo[numPnt] /= arcTwo.Par[4];
          parOne[numPnt] = 1.0;
          points[numPnt] = arcOne.NodEnd.Position;
        }
      }
    }

    /// <summary>
    /// Determines what parameter along a line the Point passed in lies. No error returns. Accurate to the 12th decimalpoint place.
    /// </summary>
    /// <param name="point">Point passed to check where along the line it lies.</param>
    /// <param name="lneBgn">Beginning Point of the Line</param>
    /// <param name="lneEnd">Ending Point of the Line</param>
    /// <returns>Where along the line the Point passed resides.</returns>
    public static double PointLineIntersection(Point point, Point lneBgn, Point lneEnd)
    {
      // Double.MaxValue marks a point that is not on the line. It is not an error.
      double par = double.MaxValue;
      // Endpoints within 1e-12 snap to exactly 0 and 1.
      if ((point - lneBgn).Length < 1e-12)
      {
        par = 0.0;
      }
      else if ((point - lneEnd).Length < 1e-12)
      {
        par = 1.0;
      }
      else
      {
        var vecTwo = lneEnd - lneBgn;
        var vecThree = point - lneBgn;
        var lenTwo = vecTwo.Length;
        var lenThree = vecThree.Length;
        if (lenTwo < 1e-12) return par;
        vecTwo.Normalize();
        vecThree.Normalize();
        // Collinearity is tested on unit vectors, so the tolerance applies to the sine of the
        // angle. The result is signed and unclamped: (3,0) on (0,0)-(2,0) gives 1.5, and (-1,0)
        // gives -0.5.
        if (Math.Abs(Vector.Determinant(vecTwo, vecThree)) < 1e-12)
        {
          par = (lenThree / lenTwo) * Math.Sign(vecThree * vecTwo);
        }
      }
      return par;
    }

    /// <summary>
    /// Finds if a point lies on the arc passed into the arguments on this function. Double max passed as return type if 
    /// the point does not lie on the arc, this is NOT an error.
    /// </summary>
    /// <param name="point">Point to check against the arc.</param>
    /// <param name="par">Parameter of the arc to compare intersections too.</param>
    /// <returns>Returns the parameter along the arc.</returns>
    protected static double PointArcIntersection(Point point, double[] par)
    {
      // The point must be within 1e-12 of the radius. The parameter is not limited to the arc's
      // span, and MaxValue means off the circle.
      double par0 = double.MaxValue;
      var vecOne = point - new Point(par[0], par[1]);
      if (Math.Abs(vecOne.Length - par[2]) < 1e-12)
      {
        var dirAng = vecOne.DirAngle();
        par0 = -(par[3] - dirAng).NormalizedAngle() / par[4];
      }
      return par0;
    }

    /// <summary>
    /// Determines weather a point is projected onto an arc. This will result in an angle, therefore a parameter, therefore
    /// will always provide a double value as if the arc were a full circle, whether it is or not.
    /// </summary>
    /// <param name="point">Point passed in to determine what it's projected parameter will be.</param>
    /// <param name="par">Parameter of the arc to compare the projection too.</param>
    /// <returns>Parameter of the double returned if a circle was this shape, NOT an error though.</returns>
    public static double ProjectedPointArcIntersection(Point point, double[] par)
    {
      double par0 = double.MaxValue;
      var vecOne = point - new Point(par[0], par[1]);
      // Any point up to the radius qualifies, including points well inside. Points outside return
      // MaxValue.
      if (vecOne.Length < par[2] + 1e-12)
      {
        var dirAng = vecOne.DirAngle();
        par0 = -(par[3] - dirAng).NormalizedAngle() / par[4];
      }
      return par0;
    }

    /// <summary>
    /// Determines the Parameter of a line that a point lies at. 
    /// </summary>
    /// <param name="point">Point to be checked for projection onto a line.</param>
    /// <param name="pntBgn">Line Point One</param>
    /// <param name="pntEnd">Line Point Two</param>
    /// <returns>Returns the distance along the Line. Doesn't check for intersection of point ON line.</returns>
    protected static double LinePointParametric(Point point, Point pntBgn, Point pntEnd)
    {
      var vecOne = pntEnd - pntBgn;
      // The negated test also returns 0 for a NaN length. Example: (1,1) on (0,0)-(2,0) gives 2/4
      // = 0.5.
      if (!(vecOne.Length > 1e-12)) return 0.0;
      return (point - pntBgn) * vecOne / vecOne.LengthSquared;
    }

    /// <summary>
    /// Calculates the Point on a line... Kind of a silly function, as par = 0.0 to 1.0 within this function.
    /// </summary>
    /// <param name="par">Parameter to work on a line (0.0, 1.0)</param>
    /// <param name="pntBgn">Line Point One</param>
    /// <param name="pntEnd">Line Point Two</param>
    /// <returns>Returns a point along the line.</returns>
    protected static Point LinePointGlobal(double par, Point pntBgn, Point pntEnd)
    {
      var vecOne = pntEnd - pntBgn;
      // Par is not clamped, so values outside 0..1 extrapolate beyond the endpoints.
      return pntBgn + par * vecOne;
    }

    /// <summary>
    /// Determines the parameter an arc carries once the direction from the center to the point falls on
    /// the arc. Projects the parameter as if the arc was a circle.
    /// </summary>
    /// <param name="dirVec">Direction vector from the center.</param>
    /// <param name="arcStr">Beginning parameter of the arc in question.</param>
    /// <param name="arcSpn">Span of the arc in question.</param>
    /// <returns>Parameter carried from the arc's BEGINNING parameter (NOT 0.0)</returns>
    protected static double ArcPointParametric(Vector dirVec, double arcStr, double arcSpn)
    {
      var angOne = dirVec.DirAngle() - arcStr;
      // Offsets within 1e-10 of the start snap to 0, so the start point is not pushed a full turn
      // away.
      if (Math.Abs(angOne) < 1e-10) return 0.0;
      // Positive offsets shift down by 2π. For example, an offset of π/2 becomes -3π/2, which over
      // a span of -2π gives 0.75.
      if (angOne > 0) angOne -= 2 * Math.PI;
      return angOne / arcSpn;
    }

    /// <summary>
    /// Calculates a Point on an arc. Used generally to calculate a Point along an arc. 
    /// </summary>
    /// <param name="pntPar">Point's par (0.0, 1.0, or in between)</param>
    /// <param name="arcPar">Arc parameters</param>
    /// <returns>The Point on the Arc that the parameter refers to.</returns>
    protected static Point ArcPointGlobal(double pntPar, double[] arcPar)
    {
      // Inverse of ArcPointParametric: angle = start + par·span, then the point is the centre plus
      // radius along that direction.
      Vector rotVec = Extensions.DirVector(arcPar[3] + pntPar * arcPar[4]);
      return new Point(arcPar[0], arcPar[1]) + rotVec * arcPar[2];
    }

    /// <summary>
    /// Determines if an angle (direction from center), is in the arc range.
    /// </summary>
    /// <param name="angle">Angle passed to check if it falls within the span.</param>
    /// <param name="arcStart">Arc beginning parameter</param>
    /// <param name="arcSpan">Arc span.</param>
    /// <returns>Returns true if the angle falls within the arc</returns>
    protected static bool AngleInArc(double angle, double arcStart, double arcSpan)
    {
      // The angle is expected in the same normalised range as arcEnd. When the start exceeds the
      // end, the arc covers end..start. Otherwise it wraps through zero, and the angle must be at
      // or below the start or at or above the end.
      double arcEnd = (arcStart + arcSpan).NormalizedAngle();
      if (arcStart > arcEnd + 1e-12)
        return angle <= arcStart & angle >= arcEnd;
      return angle <= arcStart | angle >= arcEnd;
    }
    #endregion

    /// <summary>
    /// Used for the replacement of an ID when loading an SynevanFile. 
    /// </summary>
    /// <param name="graph">Graph the shape belongs to.</param>
    /// <param name="newID">New ID to assign.</param>
    public abstract void ReplaceID(Graph graph, int newID = 0);

    /// <summary>
    /// Used to determine the distance from a Point, to this SynevanShape. SynevanShape returns distance zero if the point
    /// is inside of the shape (Child Level Exclusive). Comes with a Point return type as a 'closest' argument. The
    /// closest point of the SynevanShape from the Point passed in, no matter the distance away. The true returned type
    /// is then used for hit testing. (ex. return value maybe 1000 pixels, but closest point could be from 100 pixels
    /// away. Used thus in rendering the closest hit test object with approapiate mouse over.
    /// </summary>
    /// <param name="point">Point passed in to measure distance away from this SynevanShape.</param>
    /// <param name="closest">Ouput Point that is closest to the shape. Based off the returned double.</param>
    /// <returns>Actual distance away in CanvasUnits</returns>
    public abstract double DistanceToPoint(Point point, out Point closest);

    /// <summary>
    /// Used to project a point onto each individual SynevanShape, ie. Node master class simply returns
    /// the position. Edge returns a double, and point. The double is the parameter on the Edge that the point
    /// was closest too.
    /// </summary>
    /// <param name="point">Point to project on to the SynevanShape.</param>
    /// <param name="local">Whether or not the Point passed in is in CanvasUnits.</param>
    /// <returns>Double array of the portions of the SynevanShape that the point lays on.</returns>
    public abstract double[] ProjectPoint(Point point, bool local);

    /// <summary>
    /// Used in the instance of validating the constructed Graph, to check against requirements before validation
    /// has passed. Should be implemented by the SynevanShape calling this function.
    /// </summary>
    /// <returns>True if the SynevanShape Passes the validation of the graph</returns>
    public abstract bool IsValid();

    /// <summary>
    /// Determines which shapes to move and drag on a recursive basis, while also carrying information about the level
    /// that is passed in - identifying the level of movement within the graph. (0 - node, 1 - edge, 2 - face).
    /// This is NOT UNDO/REDO friendly.
    /// </summary>
    /// <param name="toMove">Shapes to move with greatest movement weight.</param>
    /// <param name="toDrag">Shapes to drag with smaller movement weight.</param>
    /// <param name="given">Given Shapeclass that will be the one our calculation relies on.</param>
    /// <param name="dir">Dir - can be zero. This is the level. Where the shape is set on the graph SynevanDef.
    /// Determines the level of the movement (node, edge, face). Works regadless of one moving.</param>
    public abstract void AddMoveShapes(HashSet<SynevanShape> toMove, HashSet<SynevanShape> toDrag,
                                 HashSet<SynevanShape> given, int dir = 0);

    /// <summary>
    /// Normal of a projected point onto an Edge.
    /// </summary>
    /// <param name="point">Projected point on the shape</param>
    /// <param name="orn">Orient for reversal of normal's direction</param>
    /// <param name="chkSde">Determines whether to check if a one sided block has its normal set proper</param>
    /// <returns>Normal vector at the point.</returns>
    public abstract Vector Normal(Point point, bool orn = true, bool chkSde = false);

    /// <summary>
    /// Used regularly to determine wall/antiwall definitions.
    /// </summary>
    /// <param name="point">Vector going inward, on the other side of a False Wall.</param>
    /// <returns>Inward Vector</returns>
    public abstract Vector Inward(Point point);

    /// <summary>
    /// Clearing any assigned/carried neighbors and parents.
    /// </summary>
    /// <returns>This Shape</returns>
    public abstract SynevanShape Clear();

    /// <summary>
    /// Determine whether the SynevanShape contains the point. Use of gap (Synevan specific) allows at halfPenWidth from
    /// actual boundary. Good for betting if inside a wall or not in Synevan.Shapes.
    /// </summary>
    /// <param name="point">Point in question</param>
    /// <param name="gap">Betting limit</param>
    /// <returns>true if inside a shape.</returns>
    public abstract bool ContainsPoint(Point point, double gap = 0.0);

    /// <summary>
    /// Determine whether SynevanShapes are the same.
    /// </summary>
    /// <param name="other">SynevanShape in question.</param>
    /// <returns>true if the two SynevanShapes are the same (Identical).</returns>
    public abstract bool CoincideWith(SynevanShape other);

    /// <summary>
    /// Size the box needed to depict all defining points on the SynevanShape, or smaller sub nodes and edges.
    /// </summary>
    /// <param name="box">Box to be supplemented.</param>
    /// <param name="local">Local points of the Optumshape.</param>
    public abstract void CheckBox(Synevan.Numeric.Box box, bool local = false);

    /// <summary>
    /// Determines whether the SynevanShape is connected to a certain node parameter.
    /// </summary>
    /// <param name="node">Node to be checked if passed.</param>
    /// <param name="doneShapes">Shapes that have already been connected (to check)</param>
    /// <returns>True if the SynevanShape is connected to the Node passed</returns>
    public abstract bool IsConnectedTo(Node node, HashSet<SynevanShape> doneShapes = null);

    /// <summary>
    /// Determines whether the SynevanShape is connected to a certain edge parameter.
    /// </summary>
    /// <param name="edge">Edge to be checked if passed.</param>
    /// <param name="doneShapes">Shapes that have already been connected (to check)</param>
    /// <returns>True if the SynevanShape is connected to the Edge passed</returns>
    public abstract bool IsConnectedTo(Edge edge, HashSet<SynevanShape> doneShapes = null);

    #endregion
  }
}
