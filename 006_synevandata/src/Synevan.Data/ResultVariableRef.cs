/*
 * Resolves a stored reference (stage, result block type, result set name, category and variable
 * name) to live result objects on demand. GetResultSet walks Stage.Result by block type and then
 * set name, returning null at any missing link, and GetVariable searches that set for a matching
 * category and name. Nothing is cached, so each call reflects the stage's current results.
 */
using System;
using System.Linq;
namespace Synevan.Data {
    public class ResultVariableRef : ICloneable {
        /// <summary>
        /// Only checks that stage, set name and variable name are present; the block type and
        /// category are not checked, and IsValid is what actually resolves the reference.
        /// </summary>
        public bool IsEmpty {
            get { return Stage == null || ResultSet == null|| ResultVariable==null;}
        }
        public bool IsValid {
            get { return GetResultSet() != null && GetVariable() != null; }
        }
        private readonly Stage Stage;
        private readonly EResType ResultBlock;
        private readonly string ResultCategory;
        private readonly string ResultSet;
        private readonly string ResultVariable;
        public ResultVariableRef() {
            Stage = null;
        }
        /// <summary>
        /// A shallow copy: the clone shares the same Stage object, and since all fields are
        /// readonly the two copies stay identical.
        /// </summary>
        public object Clone() {
            return MemberwiseClone();
        }
        public ResultVariableRef(Stage stage, EResType blockType, string resultSet, string category, string variable) {
            Stage = stage;
            ResultBlock = blockType;
            ResultSet = resultSet;
            ResultCategory = category;
            ResultVariable = variable;
        }
        public ResultVariable GetVariable() {
            var rs = GetResultSet();
            // If several variables share the category and name, the first one in dictionary order
            // is returned.
            if (rs != null) return rs.Variables.Values.FirstOrDefault(v => v.Category == ResultCategory && v.Name == ResultVariable);
            return null;
        }
        public EResType GetBlockType() {
            return ResultBlock;
        }
        public ResultSet GetResultSet() {
            if (ResultSet == null)
                return null;
            if (Stage == null)
                return null;
            if (Stage.Result == null)
                return null;
            if (!Stage.Result.ContainsKey(ResultBlock))
                return null;
            if (ResultSet == null)
                return null;
            if (!Stage.Result[ResultBlock].ResultSets.ContainsKey(ResultSet))
                return null;
            return Stage.Result[ResultBlock].ResultSets[ResultSet];
        }
    }
}
