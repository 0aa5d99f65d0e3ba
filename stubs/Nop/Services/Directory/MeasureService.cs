// Stand-in for nopCommerce's measure service: the stored length and weight units.
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface IMeasureService
{
    Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);
    Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
    Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
}

public partial class MeasureService : IMeasureService
{
    protected readonly IRepository<MeasureDimension> _measureDimensionRepository;
    protected readonly IRepository<MeasureWeight> _measureWeightRepository;

    public MeasureService(IRepository<MeasureDimension> measureDimensionRepository, IRepository<MeasureWeight> measureWeightRepository)
    {
        _measureDimensionRepository = measureDimensionRepository;
        _measureWeightRepository = measureWeightRepository;
    }

    public virtual Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) =>
        _measureDimensionRepository.GetByIdAsync(measureDimensionId);

    public virtual Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return Task.FromResult<MeasureDimension>(null);

        systemKeyword = systemKeyword.ToLowerInvariant();
        return _measureDimensionRepository.Table.FirstOrDefaultAsync(md => md.SystemKeyword.ToLower() == systemKeyword);
    }

    public virtual Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => _measureWeightRepository.GetByIdAsync(measureWeightId);
}
