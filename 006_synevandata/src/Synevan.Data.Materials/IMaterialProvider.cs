/*
 * Declares what a material provider must supply: locating, listing, reading and saving material
 * libraries, giving the project's own materials, checking whether a material is referenced, and
 * reporting material changes.
 */
using System.Collections.Generic;
namespace Synevan.Data.Materials
{
    public interface IMaterialProvider
    {
        void SaveLibrary(string fileName, IEnumerable<Material> materials);

        string[] QueryMaterialFiles();

        string GetMaterialFolder();

        MaterialLibrary ReadLibrary(string fileName);

        string GetMaterialFileFilter();

        void RaiseMaterialChanged(Material material);

        MaterialLibrary GetProjectMaterials();

        bool HasReference(Material material);
        void OnMaterialChanged(Material m);
    }
}
