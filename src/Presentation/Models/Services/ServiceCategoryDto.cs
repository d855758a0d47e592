namespace Symero.Apart.Presentation.Models.Services;

public class ServiceCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public Guid? ParentListId { get; set; }
    public int Level { get; set; }
    public int Order { get; set; }
    public string ParentName { get; set; }
    public string Logo { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public List<ServiceCategoryDto> Children { get; set; }
}

public class ServiceRequestDto
{
    public class ServiceCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? ParentListId { get; set; }
        public int Level { get; set; }
        public string IsActive { get; set; }
        public string Image { get; set; }
        public string Option { get; set; }
        public string Pages { get; set; }
        public string DetailTitle { get; set; }
        public decimal? Price { get; set; }
        public string Unit { get; set; }
        public List<ServiceCategory> Children { get; set; }
    }
}
