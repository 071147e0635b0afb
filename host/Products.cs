/*
 * Defines the product row type for batching: the persisted row entity, the DTO read from an
 * uploaded file with its validation attributes, and the output DTO, plus three Mapperly mappers
 * between them. ProductBatchAppService plugs these into the generic batch service. It checks each
 * file row against the DTO's attributes in ValidateRowAsync and supplies two fixed sample rows.
 */
using System.ComponentModel.DataAnnotations;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Mapperly;
using Riok.Mapperly.Abstractions;

namespace Ixtetor.Galralin.Batching.Host;

/// <summary>The example batch entity type: a product row.</summary>
public class ProductBatchRow : EntityBatchRow
{
    public string Code { get; set; } = null!;
    public string? Name { get; set; }
    public decimal Price { get; set; }
}

/// <summary>A product row as read from an uploaded file.</summary>
public class CreateProductBatchRowDto : IEntityBatchRowDto
{
    /// <summary>
    /// [Required] rejects null and, by default, an empty string.
    /// </summary>
    [Required]
    public string Code { get; set; } = null!;
    public string? Name { get; set; }
    /// <summary>
    /// The bounds are doubles, so the Price is compared as a double: 0 or below fails, 0.01 passes.
    /// </summary>
    [Range(0.01, double.MaxValue)]
    public decimal Price { get; set; }
}

public class ProductBatchRowDto : IEntityBatchRowOutputDto, IEntityBatchRowWithStatusDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = null!;
    public string? Name { get; set; }
    public decimal Price { get; set; }
    public string Status { get; set; } = "";
    public string? StatusReason { get; set; }
}

[Mapper]
public partial class ProductBatchRowToProductBatchRowDtoMapper : MapperBase<ProductBatchRow, ProductBatchRowDto>
{
    /// <summary>
    /// Mapperly generates the bodies of these partial methods at compile time and copies properties
    /// matched by name.
    /// </summary>
    public override partial ProductBatchRowDto Map(ProductBatchRow source);

    public override partial void Map(ProductBatchRow source, ProductBatchRowDto destination);
}

[Mapper]
public partial class CreateProductBatchRowDtoToProductBatchRowDtoMapper : MapperBase<CreateProductBatchRowDto, ProductBatchRowDto>
{
    public override partial ProductBatchRowDto Map(CreateProductBatchRowDto source);

    public override partial void Map(CreateProductBatchRowDto source, ProductBatchRowDto destination);
}

[Mapper]
public partial class CreateProductBatchRowDtoToProductBatchRowMapper : MapperBase<CreateProductBatchRowDto, ProductBatchRow>
{
    public override partial ProductBatchRow Map(CreateProductBatchRowDto source);

    public override partial void Map(CreateProductBatchRowDto source, ProductBatchRow destination);
}

public class ProductBatchAppService(IEntityBatchRowRepository<ProductBatchRow> rowRepository, EntityBatchManager<ProductBatchRow> manager)
    : EntityBatchAppService<ProductBatchRow, ProductBatchRowDto, CreateProductBatchRowDto>(rowRepository, manager)
{
    /// <summary>
    /// Appends one ValidationResult to the caller's list for each failing attribute. The Range
    /// check runs only because validateAllProperties is true; without it only [Required] is
    /// checked. Example: Code null and Price 0 add two results. The bool that TryValidateObject
    /// returns is not needed, because failures are read from the list.
    /// </summary>
    protected override Task ValidateRowAsync(CreateProductBatchRowDto row, List<ValidationResult> validationResults)
    {
        Validator.TryValidateObject(row, new ValidationContext(row), validationResults, validateAllProperties: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ignores entityBatch and returns the same two rows on every call.
    /// </summary>
    protected override Task<IList<CreateProductBatchRowDto>?> GenerateSamplesRowsAsDtosAsync(EntityBatch? entityBatch)
        => Task.FromResult<IList<CreateProductBatchRowDto>?>(
        [
            new() { Code = "P-001", Name = "Pen", Price = 1.50m },
            new() { Code = "P-002", Name = "Notebook", Price = 3.25m }
        ]);
}
