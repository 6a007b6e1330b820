/*
 * Declares a contract for filtering property grid items and reporting category states.
 */
using System.Collections.Generic;
using ZalmeRel.PropertyGrid;

namespace ZalmeRel
{
    public interface IPropertyGridFormatter
    {
        IEnumerable<PropertyGridItem> Filter(IEnumerable<PropertyGridItem> input);

        CategoryStates GetCategoryState();
    }
}
