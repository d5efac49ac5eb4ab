using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Exchange.DXF.NURBSConvertor;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.Exchange.DXF
{
    /// <summary>
    ///     DXF/DWG Entity Roller - Flattens complex entities into simple ones
    /// </summary>
    public class DxfRoller
    {
        /// <summary>Initializes a new instance of the <see cref="DxfRoller" /> class.</summary>
        public DxfRoller()
        {
            _projection = ParallelProjection.ComputeParallelProjector();
        }

        /// <summary>
        ///     Convert entity into other entities, usually list of different types
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public IEnumerable<BaseEntity> FlattenEntity(BaseEntity entity)
        {
            // Every converted entity is projected by the parallel projector as it is yielded;
            // evaluation is lazy, so nothing runs until enumerated.
            return ConvertToNURBS(entity).BeforeEach(e => e.TransformBy(_projection));
        }

        /// <summary>Flattens the entities.</summary>
        /// <param name="entities">The entities.</param>
        /// <returns></returns>
        public IEnumerable<BaseEntity> FlattenEntities(IEnumerable<BaseEntity> entities)
        {
            return entities.SelectMany(FlattenEntity);
        }

        private IEnumerable<BaseEntity> ConvertToNURBS(BaseEntity ent)
        {
            // An entity type with no registered converter fails the assertion and does not get
            // skipped.
            return Singleton<ConverterFactory>.Instance.GetConverter(ent)
                .AssertNotNull("No NURBS converter for '{0}'".FormatMe(ent.ToStringEx()))
                .Convert(ent);
        }

        #region Properties and Data members.

        /// <summary>
        /// Computed once per roller and shared by all flattened entities.
        /// </summary>
        private readonly Matrix4 _projection;

        #endregion
    }
}
