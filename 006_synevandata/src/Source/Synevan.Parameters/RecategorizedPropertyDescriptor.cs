/*
 * Wraps an existing PropertyDescriptor so a property grid lists it under a different category,
 * while the display name, description, type, read-only state, browsability and attributes all come
 * from the wrapped descriptor. Reads and writes go to an object fixed at construction, not to the
 * component the caller passes. Reset, the reset check and the serialization check pass the
 * caller's component through. Order is copied from the wrapped descriptor when it implements
 * IOrderProperty, and Tag holds any data a caller attaches.
 */
using System;
using System.ComponentModel;
namespace Synevan.Parameters
{
    /// <summary>
    /// A wrapper class that can be used to display a PropertyDescriptor's value while replacing the Category.
    /// </summary>
    public class RecategorizedPropertyDescriptor : PropertyDescriptor, IOrderProperty
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the <see cref="Tag"/> property.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Order"/> property.
        /// </summary>
        public int Order { get; set; }

        #endregion //Public Properties                      

        #region Private Types

        /// <summary>
        /// The wrapped descriptor. Every override except Category delegates to it.
        /// </summary>
        private readonly PropertyDescriptor BaseProperty;
        /// <summary>
        /// Replacement category reported by Category. Attributes is forwarded unchanged, so a
        /// CategoryAttribute in it still names the original category.
        /// </summary>
        private readonly string CategoryName;

        /// <summary>
        /// Target object for GetValue and SetValue. The component argument of those two calls is
        /// ignored.
        /// </summary>
        public object Instance { get; private set; }

        #endregion //Private Types

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="RecategorizedPropertyDescriptor"/> class.
        /// </summary>
        /// <param name="baseProp">The base property descriptor.</param>
        public RecategorizedPropertyDescriptor(PropertyDescriptor baseProp, object instance, string newCategory)
            : base(baseProp)
        {
            BaseProperty = baseProp;
            CategoryName = newCategory;
            Instance = instance;

            // Keeps the wrapped descriptor's position when it is re-categorized. Otherwise Order
            // stays 0 until a caller sets it.
            if (baseProp is IOrderProperty)
            {
                Order = ((IOrderProperty)baseProp).Order;
            }
        }
        #endregion //Ctor

        #region Base Class Overrides (System.ComponentModel.PropertyDescriptor)

        public override bool CanResetValue(object component)
        {
            return BaseProperty.CanResetValue(component);
        }

        public override Type ComponentType
        {
            get { return BaseProperty.ComponentType; }
        }

        public override object GetValue(object component)
        {
            return BaseProperty.GetValue(Instance);
        }

        public override bool IsReadOnly
        {
            get { return BaseProperty.IsReadOnly; }
        }

        public override string Category
        {
            get
            {
                return CategoryName;
            }
        }

        public override string DisplayName
        {
            get { return BaseProperty.DisplayName; }
        }

        public override string Description
        {
            get { return BaseProperty.Description; }
        }

        public override bool IsBrowsable
        {
            get { return BaseProperty.IsBrowsable; }
        }

        public override Type PropertyType
        {
            get { return BaseProperty.PropertyType; }
        }

        /// <summary>
        /// Uses the caller's component, whereas GetValue and SetValue use Instance, so a reset can
        /// touch a different object than the one shown.
        /// </summary>
        public override void ResetValue(object component)
        {
            BaseProperty.ResetValue(component);
        }

        public override void SetValue(object component, object value)
        {
            BaseProperty.SetValue(Instance, value);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return BaseProperty.ShouldSerializeValue(component);
        }

        public override System.ComponentModel.AttributeCollection Attributes
        {
            get
            {
                return BaseProperty.Attributes;
            }
        }
        #endregion //Base Class Overrides (System.ComponentModel.PropertyDescriptor)
    }
}
