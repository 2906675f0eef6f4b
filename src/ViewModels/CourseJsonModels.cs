using System;
using System.Collections.Generic;

namespace TrainingManager.ViewModels
{
    /// <summary>
    /// JSON answer of GetTrainingCourseViaAjax: one course with its expiry date as d/M/yyyy.
    /// </summary>
    public class CourseFind
    {
        public bool Result { get; set; }
        public string Message { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TrainingProvider { get; set; }
        public string Expiry { get; set; }
        public bool AllowOverride { get; set; }
    }

    /// <summary>
    /// JSON answer of GetTrainingCoursesAjax: the courses a user may pick, by category short code.
    /// </summary>
    public class CoursesListResult
    {
        public bool Result { get; set; }
        public string Message { get; set; }
        public SimpleCoursesLists Courses { get; set; }
    }

    public class SimpleCoursesLists
    {
        public List<SimpleCourse> TrainingProvider { get; set; }
        public List<SimpleCourse> Internal { get; set; }
        public List<SimpleCourse> Licences { get; set; }
        public List<SimpleCourse> Promemberships { get; set; }
        public List<SimpleCourse> Accredited { get; set; }
        public List<SimpleCourse> Other { get; set; }
        public List<SimpleCourse> Qualification { get; set; }
    }

    public class SimpleCourse
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
