using System.Collections.Generic;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

/// <summary>
///     «Снимок» входной задачи DALBENEX-решателя.
///     Данные представлены как <see cref="System.Collections.Generic.IReadOnlyList{T}"/>.
/// </summary>
/// <param name="Vertices">Вершины графа в исходных координатах.</param>
/// <param name="Supports">Индексы нодов, считающихся опорными.</param>
/// <param name="Loads">Внешняя нагрузка по нодам.</param>
/// <param name="Edges">Рёбра графа: пары индексов <c>(From, To)</c>.</param>
/// <param name="Forces">Исходные усилия по рёбрам.</param>
/// <param name="EdgeMask">Bool-маска, задающая, какие рёбра считать активными.</param>
/// <param name="Metadata">Дополнительные метаданные.</param>
public sealed record DalbenexCase(
        IReadOnlyList<Vector3d> Vertices,
        IReadOnlyList<int> Supports,
        IReadOnlyList<Vector3d> Loads,
        IReadOnlyList<(int From, int To)> Edges,
        IReadOnlyList<double> Forces,
        IReadOnlyList<bool>? EdgeMask = null,
        IReadOnlyDictionary<string, object>? Metadata = null
);
