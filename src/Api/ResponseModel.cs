/*
 * A plain data carrier with no logic; callers fill and serialise its six properties.
 */
using System;

namespace TrainingManager.Api
{
    /// <summary>
    /// Answer of POST api/trainingrecords.
    /// </summary>
    public class ResponseModel
    {
        public bool Result { get; set; }
        public string ResultText { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid UserId { get; set; }
        public bool Expired { get; set; }
    }
}
