namespace Symero.Apart.Presentation.Models.Services;

/// <summary>A question or answer of a skill's questionnaire, in the admin panel's tree of them.</summary>
public class ServiceCategoryQuestionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Guid? ParentListId { get; set; }
    public int Level { get; set; }
    public string ParentName { get; set; }
    public string Image { get; set; }
    public string Page { get; set; }
    public string Option { get; set; }
    public decimal? Price { get; set; }
    public List<ServiceCategoryQuestionDto> Children { get; set; }
}

/// <summary>A skill with its count of questionnaire rows and of questions among them.</summary>
public class ServiceCategoriesQuestions
{
    public Guid SkillId { get; set; }
    public string SkillName { get; set; }
    public int TotalCount { get; set; }
    public int ParentNullCount { get; set; }
}
