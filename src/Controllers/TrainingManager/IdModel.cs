/*
 * Holds nothing but a Guid Id, a model carrying one identifier.
 */
namespace TrainingManager.Controllers.TrainingManager {
    public class IdModel {
        public System.Guid Id { get; set; }
    }
}
