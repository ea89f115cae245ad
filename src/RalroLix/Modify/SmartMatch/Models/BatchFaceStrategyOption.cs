/*
 * One entry of the palette's batch-face list: the strategy with its title and description.
 */
namespace RalroLix.Modify.SmartMatch.Models
{
    public class BatchFaceStrategyOption
    {
        public BatchFaceStrategy Strategy { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
