create procedure report.YearlyTotals
as
select year(placedOn), sum(total) from dbo.Orders group by year(placedOn)
