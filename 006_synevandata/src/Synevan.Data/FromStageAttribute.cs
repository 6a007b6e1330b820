using System;

namespace Synevan.Data
{
    /// <summary>
    /// This attribute can be used to set/get the stage from which the values for an synevan feature
    /// come from.
    /// </summary>
    public class FromStageAttribute : Attribute
    {
        public EFromStage FromStage { get; set; }

        /// <summary>
        /// Without AttributeUsage, it may be placed on any target, once per target.
        /// </summary>
        public FromStageAttribute(EFromStage fromStage)
        {
            FromStage = fromStage;
        }
    }
}
