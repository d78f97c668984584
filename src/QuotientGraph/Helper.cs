/*
 * Two static helpers for graphs and cells: CheckLink finds the external edge ids two cells share,
 * and AdjToString renders an adjacency table as readable text with node and distinct-edge counts.
 */
using System.Text;

namespace QuotientGraph
{
    public static class Helper
    {
        //检查两个Cell之间是否存在连接
        public static List<int> CheckLink<FullData>(Cell<FullData> A, Cell<FullData> B) where FullData : Graph
        {
            List<int> common = new List<int>();

            // The result follows the order of A.E_ext_glo.
            foreach (int item in A.E_ext_glo)
            {
                if (B.E_ext_glo.Contains(item))
                {
                    common.Add(item);
                }
            } 

            return common;
        }
        // 把Adj打印成字符串
        public static string AdjToString(Dictionary<int, Dictionary<int, HashSet<int>>> Adj)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // graph 所有 edge id 去重统计
            HashSet<int> graphEdgeIds = new HashSet<int>();

            // An edge id listed under several node pairs is counted once, and the count comes from
            // Adj alone, not from an Edges table.
            foreach (KeyValuePair<int, Dictionary<int, HashSet<int>>> outer in Adj)
            {
                foreach (KeyValuePair<int, HashSet<int>> inner in outer.Value)
                {
                    foreach (int edgeId in inner.Value)
                    {
                        graphEdgeIds.Add(edgeId);
                    }
                }
            }

            stringBuilder.AppendLine("Graph");
            stringBuilder.AppendLine($"Nodes: {Adj.Count}");
            stringBuilder.AppendLine($"Edges: {graphEdgeIds.Count}");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Adjacency:");

            // An empty table still prints the header, with both counts at zero.
            if (Adj.Count == 0)
            {
                stringBuilder.AppendLine("  <empty>");
                return stringBuilder.ToString();
            }

            foreach (KeyValuePair<int, Dictionary<int, HashSet<int>>> outer in Adj)
            {
                int fro = outer.Key;
                Dictionary<int, HashSet<int>> neighbors = outer.Value;

                // Each line looks like "  0 -> 1 [e: 3, 4]; 2 [e: 5]", with ids in set enumeration
                // order.
                stringBuilder.Append($"  {fro} -> ");

                if (neighbors.Count == 0)
                {
                    stringBuilder.AppendLine("<none>");
                    continue;
                }

                List<string> segments = new List<string>();

                foreach (KeyValuePair<int, HashSet<int>> inner in neighbors)
                {
                    int to = inner.Key;
                    HashSet<int> ids = inner.Value;

                    string idText = string.Join(", ", ids);
                    segments.Add($"{to} [e: {idText}]");
                }

                stringBuilder.AppendLine(string.Join("; ", segments));
            }

            return stringBuilder.ToString();
        }
    }
}
