/*
 * Kernel category list with a numbered label for each member.
 */
namespace FAF_kernel
{
    public static class Sys
    {
        public enum Category
        {
            System, Model, Algorithms, 
            Solver, Result, Utility, Display,
        }

        /// <summary>
        /// Prefixes each name with its numeric value, so Category.Solver (value 3) gives
        /// "3.Solver"; reordering members changes these labels.
        /// </summary>
        public static string CategoryName(Category category) => $"{(int)category}.{category}";
    }

}
