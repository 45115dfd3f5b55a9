/*
 * Renders a lorvivio-data-grid element as a div whose behaviour comes from an Alpine.js component
 * object, which is built here as JavaScript source text. ProcessAsync first shares a
 * LorvivioTableContext with the child column tag helpers. It then reads the columns they recorded
 * and serializes them, with the grid settings, into the component object. Finally it fills the div
 * with server-built markup whose bindings call that object's members. In the browser, init derives
 * the visible columns and fetches the first page. Sorting, searching, paging and page-size changes
 * each update state and fetch again, while selection, focus, column visibility, widths and export
 * work on the rows of the current page only.
 */
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Lorvivio.UI.Core;
using System.Text.Json;

namespace Lorvivio.UI.Components;

/// <summary>
/// Data Grid component - a full-featured table with server-side data, sorting, pagination, and more.
/// Fetches JSON data from an API endpoint and renders a rich data table with interactive features.
/// </summary>
/// <example>
/// <code>
/// &lt;lorvivio-data-grid
///     api-url="/api/employees"
///     page-size="10"
///     enable-search="true"
///     enable-pagination="true"
///     enable-sorting="true"
///     enable-selection="true"
///     enable-column-toggle="true"
///     row-id-property="id"&gt;
///     &lt;lorvivio-table-column key="id" label="ID" sortable="false" /&gt;
///     &lt;lorvivio-table-column key="name" label="Name" sortable="true" /&gt;
///     &lt;lorvivio-table-column key="email" label="Email" sortable="true" /&gt;
///     &lt;lorvivio-table-column key="salary" label="Salary" sortable="true" type="currency" align="right" /&gt;
/// &lt;/lorvivio-data-grid&gt;
/// </code>
/// </example>
[HtmlTargetElement("lorvivio-data-grid")]
public class LorvivioDataGridTagHelper : LorvivioTagHelperBase
{
	// ==================== API Configuration ====================

	/// <summary>API endpoint URL that returns JSON data.</summary>
	public string ApiUrl { get; set; } = string.Empty;

	/// <summary>Query parameter name for current page (default: "page").</summary>
	public string PageParam { get; set; } = "page";

	/// <summary>Query parameter name for page size (default: "pageSize").</summary>
	public string PageSizeParam { get; set; } = "pageSize";

	/// <summary>Query parameter name for sort column (default: "sortColumn").</summary>
	public string SortColumnParam { get; set; } = "sortColumn";

	/// <summary>Query parameter name for sort direction (default: "sortDirection").</summary>
	public string SortDirectionParam { get; set; } = "sortDirection";

	/// <summary>Query parameter name for search term (default: "search").</summary>
	public string SearchParam { get; set; } = "search";

	/// <summary>Property path to the data array in the response (e.g., "data" or "result.items").</summary>
	[HtmlAttributeName("response-data-path")]
	public string DataPath { get; set; } = "data";

	/// <summary>Property path to the total count in the response (e.g., "total" or "result.totalCount").</summary>
	[HtmlAttributeName("response-total-path")]
	public string TotalPath { get; set; } = "total";

	/// <summary>Additional headers as JSON object string for AJAX requests.</summary>
	public string? ApiHeaders { get; set; }

	/// <summary>HTTP method for fetching data (default: GET).</summary>
	public string HttpMethod { get; set; } = "GET";

	// ==================== Pagination ====================

	/// <summary>Initial page size (default: 10).</summary>
	public int PageSize { get; set; } = 10;

	/// <summary>Available page size options as comma-separated values (default: "10,25,50,100").</summary>
	public string PageSizeOptions { get; set; } = "10,25,50,100";

	// ==================== Features ====================

	/// <summary>Enable search/filter input (default: true).</summary>
	public bool EnableSearch { get; set; } = true;

	/// <summary>Search input placeholder text.</summary>
	public string SearchPlaceholder { get; set; } = "Search...";

	/// <summary>Search debounce delay in milliseconds (default: 300).</summary>
	public int SearchDebounce { get; set; } = 300;

	/// <summary>Enable pagination (default: true).</summary>
	public bool EnablePagination { get; set; } = true;

	/// <summary>Show page size selector (default: true).</summary>
	public bool EnablePageSizeSelector { get; set; } = true;

	/// <summary>Enable column sorting (default: true).</summary>
	public bool EnableSorting { get; set; } = true;

	/// <summary>Enable row selection with checkboxes (default: false).</summary>
	public bool EnableSelection { get; set; } = false;

	/// <summary>Enable multi-row selection (default: false, single select).</summary>
	public bool EnableMultiSelect { get; set; } = false;

	/// <summary>Enable column visibility toggle (default: false).</summary>
	public bool EnableColumnToggle { get; set; } = false;

	/// <summary>Enable column resizing by dragging (default: false).</summary>
	public bool EnableColumnResize { get; set; } = false;

	/// <summary>Enable keyboard navigation (arrow keys, enter, escape) (default: true).</summary>
	public bool EnableKeyboardNav { get; set; } = true;

	/// <summary>Show export buttons for CSV/JSON (default: false).</summary>
	public bool EnableExport { get; set; } = false;

	/// <summary>Show refresh button (default: true).</summary>
	public bool EnableRefresh { get; set; } = true;

	// ==================== Identity ====================

	/// <summary>Property name for row ID (default: "id").</summary>
	public string RowIdProperty { get; set; } = "id";

	// ==================== Display ====================

	/// <summary>Table title displayed above the grid.</summary>
	public string? Title { get; set; }

	/// <summary>Description text below the title.</summary>
	public string? Description { get; set; }

	/// <summary>Row height: compact, normal, relaxed (default: normal).</summary>
	public string RowHeight { get; set; } = "normal";

	/// <summary>Enable hover highlight on rows (default: true).</summary>
	public bool Hoverable { get; set; } = true;

	/// <summary>Enable striped rows (default: false).</summary>
	public bool Striped { get; set; } = false;

	/// <summary>Show borders around table and cells (default: true).</summary>
	public bool Bordered { get; set; } = true;

	/// <summary>Maximum height of table body before scrolling (e.g., "400px").</summary>
	public string? MaxHeight { get; set; }

	// ==================== States ====================

	/// <summary>Message to display when loading.</summary>
	public string LoadingMessage { get; set; } = "Loading data...";

	/// <summary>Message to display when no data.</summary>
	public string EmptyMessage { get; set; } = "No data available";

	/// <summary>Message to display on error.</summary>
	public string ErrorMessage { get; set; } = "Failed to load data";

	// ==================== Default Sort ====================

	/// <summary>Default column to sort by on initial load.</summary>
	public string? DefaultSortColumn { get; set; }

	/// <summary>Default sort direction: asc or desc (default: asc).</summary>
	public string DefaultSortDirection { get; set; } = "asc";

	// ==================== CSS ====================

	/// <summary>Additional CSS classes for the container.</summary>
	public string? CssClass { get; set; }

	/// <summary>
	/// The steps run in a fixed order: share the table context, let the column children run, then
	/// read the collected columns. From that single column list and componentId it builds first the
	/// Alpine object and then the markup.
	/// </summary>
	public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
	{
		// Create table context for children
		var tableContext = new LorvivioTableContext
		{
			EnableSorting = EnableSorting,
			EnableSelection = EnableSelection,
			RowIdProperty = RowIdProperty
		};
		// Child tag helpers receive the parent's Items, so a nested lorvivio-table-column can find
		// this context by its type key. Storing the context after GetChildContentAsync would be
		// too late for the children to see it, and tableContext.Columns is only read after that
		// call.
		context.Items[typeof(LorvivioTableContext)] = tableContext;

		// Process child tag helpers (lorvivio-table-column)
		await output.GetChildContentAsync();

		// The custom element is emitted as a plain div. The child output produced above is not
		// reused, because SetHtmlContent later replaces the whole body with generated markup.
		output.TagName = "div";

		// The generated id is written into the Alpine object as componentId.
		var componentId = GenerateUniqueId("ntable");

		// Build Alpine.js x-data
		var alpineData = BuildAlpineData(tableContext, componentId);
		// The markup's bindings call this object's members by name, for example fetchData, sort,
		// goToPage and isColumnVisible. A member renamed in BuildAlpineData must also be renamed
		// in BuildTableHtml, BuildHeaderHtml and BuildFooterHtml.
		SetAlpineAttribute(output, "data", alpineData);
		// init is the start-up call. It fills visibleColumns with the keys of columns not marked
		// hidden, so hidden columns start unchecked in the column menu and can be shown from
		// there. It then awaits fetchData, which sets loading first, so the loading row shows
		// until the first response or error arrives.
		SetAlpineAttribute(output, "init", "init()");

		// Keyboard navigation
		if (EnableKeyboardNav)
		{
			// Arrow keys move focusedRowIndex, which starts at -1. Up stops at row 0, so from -1
			// or 0 it does nothing. The .prevent modifier keeps the arrow keys from scrolling the
			// page.
			output.Attributes.Add("@keydown.arrow-up.prevent", "navigateUp()");
			// navigateDown stops at data.length - 1, so the first Down from -1 focuses row 0, and
			// on an empty page the index stays at -1.
			output.Attributes.Add("@keydown.arrow-down.prevent", "navigateDown()");
			// Enter toggles the focused row through toggleSelectRow, so it follows the same rule
			// as the checkboxes. Without EnableMultiSelect, the generated code empties the copied
			// set before adding, so selecting a row replaces any earlier selection, while toggling
			// a selected row off still works. With no row focused, nothing happens.
			output.Attributes.Add("@keydown.enter", "handleEnter()");
			// clearSelection empties selectedRows and also resets focusedRowIndex to -1, which
			// removes the focus ring.
			output.Attributes.Add("@keydown.escape", "clearSelection()");
		}
		// The container is focusable whether or not keyboard navigation is on. The keydown
		// handlers above only fire while focus is on the container or inside it, and the
		// focus:outline-none class in the container list hides the focus outline.
		output.Attributes.Add("tabindex", "0");

		// Build container classes
		output.Attributes.Add("class", BuildContainerClasses());

		// Build the table HTML
		var tableHtml = BuildTableHtml(tableContext, componentId);
		// SetHtmlContent writes the string unencoded, which the generated markup needs because it
		// carries Alpine directives and nested templates.
		output.Content.SetHtmlContent(tableHtml);
	}

	/// <summary>
	/// Builds the container class list: fixed card styling, border classes only when Bordered is
	/// set, and CssClass last. With Bordered true and CssClass "mt-4" the result is "lorvivio-table
	/// bg-white rounded-xl shadow-sm overflow-hidden focus:outline-none border border-slate-200
	/// mt-4".
	/// </summary>
	private string BuildContainerClasses()
	{
		// overflow-hidden clips the table to the rounded corners. Horizontal scrolling comes from
		// the inner overflow-x-auto wrapper instead.
		var classes = new List<string>
		{
			"lorvivio-table",
			"bg-white",
			"rounded-xl",
			"shadow-sm",
			"overflow-hidden",
			"focus:outline-none"
		};

		// Without Bordered, only the outer border is dropped; the row dividers inside the table
		// are part of the table markup and stay.
		if (Bordered)
		{
			classes.Add("border");
			classes.Add("border-slate-200");
		}

		// CssClass is appended as given rather than merged, so utilities that conflict with the
		// defaults are both kept. A null or empty value adds nothing.
		if (!string.IsNullOrEmpty(CssClass))
		{
			classes.Add(CssClass);
		}

		// Joining with single spaces gives the class attribute value directly.
		return string.Join(" ", classes);
	}

	/// <summary>
	/// Returns JavaScript source, not JSON: it holds comments, getters and methods, and C# values
	/// are spliced in as literals, with strings in single quotes and numbers such as PageSize and
	/// SearchDebounce left bare. A response that is itself an array becomes the rows, with total
	/// taken from an X-Total-Count header or else the array length. Otherwise DataPath and
	/// TotalPath are dot paths read by getNestedValue. For example, on {result: {items: [3 rows],
	/// totalCount: 40}}, "result.items" and "result.totalCount" give 3 rows and a total of 40. A
	/// missing data path gives no rows, and a missing or zero total falls back to the row count.
	/// </summary>
	private string BuildAlpineData(LorvivioTableContext tableContext, string componentId)
	{
		// The client never changes the columns array, only visibleColumns and columnWidths.
		// columnWidths fills when a heading's right edge is dragged. A drag starts from the stored
		// width or 150px and follows the pointer through document-level mouse listeners. Width
		// never goes below 50px, so dragging 120px left from 150 stops at 50. getColumnStyle then
		// sets width and min-width on that column's heading and cells, and handleResize does
		// nothing once stopResize has cleared resizing.
		var columnsJson = BuildColumnsJson(tableContext);
		// Each comma-separated option is trimmed and inserted unquoted, so "10, 25,50" becomes
		// [10,25,50] and the options are JavaScript numbers. An empty setting yields []. PageSize
		// is not added to this list when it is missing from it.
		var pageSizeOptionsJson = "[" + string.Join(",", PageSizeOptions.Split(',').Select(x => x.Trim())) + "]";
		// ApiHeaders is inserted as-is as an object literal, so it must be valid JavaScript object
		// text such as {"X-Tenant": "north"}. A null or empty value gives {}. fetchData spreads
		// these entries after Accept and Content-Type, so an entry with either of those keys
		// replaces the default.
		var apiHeadersJson = string.IsNullOrEmpty(ApiHeaders) ? "{}" : ApiHeaders;

		// fetchData resolves apiUrl against the page origin and always sets the page and page-size
		// parameters. It adds sort column and direction only while sortColumn is set, and adds the
		// search only when it is non-blank after trimming. With default names, page 2, size 25,
		// sort name desc and search " ann " give
		// ?page=2&pageSize=25&sortColumn=name&sortDirection=desc&search=ann. A non-OK status
		// throws; the catch keeps the message in error and empties data and total, and finally
		// clears loading. A response or failure that comes after a newer fetch has started is
		// dropped, and only the newest fetch clears loading. A successful load empties
		// selectedRows and resets focus, so neither carries over to other rows.
		return $$"""
		{
		    // Configuration
		    componentId: '{{componentId}}',
		    apiUrl: '{{EscapeJavaScriptString(ApiUrl)}}',
		    httpMethod: '{{HttpMethod}}',
		    apiHeaders: {{apiHeadersJson}},
		    dataPath: '{{EscapeJavaScriptString(DataPath)}}',
		    totalPath: '{{EscapeJavaScriptString(TotalPath)}}',
		    params: {
		        page: '{{PageParam}}',
		        pageSize: '{{PageSizeParam}}',
		        sortColumn: '{{SortColumnParam}}',
		        sortDirection: '{{SortDirectionParam}}',
		        search: '{{SearchParam}}'
		    },
		    rowIdProperty: '{{RowIdProperty}}',

		    // Columns
		    columns: {{columnsJson}},
		    visibleColumns: [],

		    // State
		    data: [],
		    total: 0,
		    page: 1,
		    pageSize: {{PageSize}},
		    pageSizeOptions: {{pageSizeOptionsJson}},
		    sortColumn: {{(string.IsNullOrEmpty(DefaultSortColumn) ? "null" : $"'{EscapeJavaScriptString(DefaultSortColumn)}'")}},
		    sortDirection: '{{DefaultSortDirection}}',
		    search: '',
		    searchTimeout: null,
		    requestCount: 0,

		    // UI State
		    loading: false,
		    error: null,
		    selectedRows: new Set(),
		    focusedRowIndex: -1,
		    columnWidths: {},
		    resizing: null,

		    // Computed
		    get totalPages() {
		        return Math.ceil(this.total / this.pageSize) || 1;
		    },

		    get hasData() {
		        return this.data.length > 0;
		    },

		    get allSelected() {
		        return this.data.length > 0 && this.selectedRows.size === this.data.length;
		    },

		    get someSelected() {
		        return this.selectedRows.size > 0 && this.selectedRows.size < this.data.length;
		    },

		    get pageRange() {
		        const pages = [];
		        const maxVisible = 5;
		        const half = Math.floor(maxVisible / 2);

		        let start = Math.max(1, this.page - half);
		        let end = Math.min(this.totalPages, start + maxVisible - 1);

		        if (end - start + 1 < maxVisible) {
		            start = Math.max(1, end - maxVisible + 1);
		        }

		        if (start > 1) {
		            pages.push(1);
		            if (start > 2) pages.push('...');
		        }

		        for (let i = start; i <= end; i++) {
		            pages.push(i);
		        }

		        if (end < this.totalPages) {
		            if (end < this.totalPages - 1) pages.push('...');
		            pages.push(this.totalPages);
		        }

		        return pages;
		    },

		    get startRecord() {
		        return (this.page - 1) * this.pageSize + 1;
		    },

		    get endRecord() {
		        return Math.min(this.page * this.pageSize, this.total);
		    },

		    // Methods
		    async init() {
		        this.visibleColumns = this.columns.filter(c => !c.hidden).map(c => c.key);
		        await this.fetchData();
		    },

		    async fetchData() {
		        const requestId = ++this.requestCount;
		        this.loading = true;
		        this.error = null;

		        try {
		            const url = new URL(this.apiUrl, window.location.origin);

		            // Add query parameters
		            url.searchParams.set(this.params.page, this.page.toString());
		            url.searchParams.set(this.params.pageSize, this.pageSize.toString());

		            if (this.sortColumn) {
		                url.searchParams.set(this.params.sortColumn, this.sortColumn);
		                url.searchParams.set(this.params.sortDirection, this.sortDirection);
		            }

		            if (this.search.trim()) {
		                url.searchParams.set(this.params.search, this.search.trim());
		            }

		            const options = {
		                method: this.httpMethod,
		                headers: {
		                    'Accept': 'application/json',
		                    'Content-Type': 'application/json',
		                    ...this.apiHeaders
		                }
		            };

		            const response = await fetch(url.toString(), options);

		            if (!response.ok) {
		                throw new Error(`HTTP ${response.status}: ${response.statusText}`);
		            }

		            const result = await response.json();
		            if (requestId !== this.requestCount) return;

		            // Extract data and total from response
		            if (Array.isArray(result)) {
		                this.data = result;
		                // Try to get total from header
		                const totalHeader = response.headers.get('X-Total-Count');
		                this.total = totalHeader ? parseInt(totalHeader, 10) : result.length;
		            } else {
		                this.data = this.getNestedValue(result, this.dataPath) || [];
		                this.total = this.getNestedValue(result, this.totalPath) || this.data.length;
		            }

		            // Clear selection on data change
		            this.selectedRows = new Set();
		            this.focusedRowIndex = -1;

		        } catch (err) {
		            if (requestId !== this.requestCount) return;
		            console.error('LorvivioTable fetch error:', err);
		            this.error = err.message;
		            this.data = [];
		            this.total = 0;
		        } finally {
		            if (requestId === this.requestCount) this.loading = false;
		        }
		    },

		    handleSearch() {
		        clearTimeout(this.searchTimeout);
		        this.searchTimeout = setTimeout(() => {
		            this.page = 1;
		            this.fetchData();
		        }, {{SearchDebounce}});
		    },

		    sort(columnKey) {
		        if (!this.columns.find(c => c.key === columnKey)?.sortable) return;

		        if (this.sortColumn === columnKey) {
		            this.sortDirection = this.sortDirection === 'asc' ? 'desc' : 'asc';
		        } else {
		            this.sortColumn = columnKey;
		            this.sortDirection = 'asc';
		        }

		        this.page = 1;
		        this.fetchData();
		    },

		    goToPage(p) {
		        if (typeof p !== 'number' || p < 1 || p > this.totalPages) return;
		        this.page = p;
		        this.fetchData();
		    },

		    changePageSize(size) {
		        this.pageSize = parseInt(size, 10);
		        this.page = 1;
		        this.fetchData();
		    },

		    refresh() {
		        this.fetchData();
		    },

		    // Selection
		    toggleSelectAll() {
		        if (this.allSelected) {
		            this.selectedRows = new Set();
		        } else {
		            this.selectedRows = new Set(this.data.map(row => this.getRowId(row)));
		        }
		    },

		    toggleSelectRow(row) {
		        const id = this.getRowId(row);
		        const newSet = new Set(this.selectedRows);
		        if (newSet.has(id)) {
		            newSet.delete(id);
		        } else {
		            {{(EnableMultiSelect ? "" : "newSet.clear();")}}
		            newSet.add(id);
		        }
		        this.selectedRows = newSet;
		    },

		    isSelected(row) {
		        return this.selectedRows.has(this.getRowId(row));
		    },

		    getRowId(row) {
		        return this.getNestedValue(row, this.rowIdProperty) ?? JSON.stringify(row);
		    },

		    clearSelection() {
		        this.selectedRows = new Set();
		        this.focusedRowIndex = -1;
		    },

		    // Keyboard Navigation
		    navigateUp() {
		        if (this.focusedRowIndex > 0) {
		            this.focusedRowIndex--;
		        }
		    },

		    navigateDown() {
		        if (this.focusedRowIndex < this.data.length - 1) {
		            this.focusedRowIndex++;
		        }
		    },

		    handleEnter() {
		        if (this.focusedRowIndex >= 0 && this.focusedRowIndex < this.data.length) {
		            this.toggleSelectRow(this.data[this.focusedRowIndex]);
		        }
		    },

		    // Column Management
		    toggleColumn(columnKey) {
		        const idx = this.visibleColumns.indexOf(columnKey);
		        if (idx > -1) {
		            this.visibleColumns.splice(idx, 1);
		        } else {
		            this.visibleColumns.push(columnKey);
		        }
		    },

		    isColumnVisible(columnKey) {
		        return this.visibleColumns.includes(columnKey);
		    },

		    // Column Resize
		    startResize(e, columnKey) {
		        this.resizing = {
		            key: columnKey,
		            startX: e.clientX,
		            startWidth: this.columnWidths[columnKey] || 150
		        };
		        this._onResize = this.handleResize.bind(this);
		        this._onResizeEnd = this.stopResize.bind(this);
		        document.addEventListener('mousemove', this._onResize);
		        document.addEventListener('mouseup', this._onResizeEnd);
		    },

		    handleResize(e) {
		        if (!this.resizing) return;
		        const diff = e.clientX - this.resizing.startX;
		        this.columnWidths[this.resizing.key] = Math.max(50, this.resizing.startWidth + diff);
		    },

		    stopResize() {
		        this.resizing = null;
		        document.removeEventListener('mousemove', this._onResize);
		        document.removeEventListener('mouseup', this._onResizeEnd);
		    },

		    getColumnStyle(columnKey) {
		        const width = this.columnWidths[columnKey];
		        return width ? `width: ${width}px; min-width: ${width}px;` : '';
		    },

		    // Utilities
		    getNestedValue(obj, path) {
		        if (!path) return obj;
		        return path.split('.').reduce((prev, curr) => {
		            return prev && prev[curr] !== undefined ? prev[curr] : null;
		        }, obj);
		    },

		    formatCellValue(row, column) {
		        const value = this.getNestedValue(row, column.key);
		        if (value === null || value === undefined) return '';

		        switch (column.type) {
		            case 'date':
		                return value ? new Date(value).toLocaleDateString() : '';
		            case 'datetime':
		                return value ? new Date(value).toLocaleString() : '';
		            case 'number':
		                return typeof value === 'number' ? value.toLocaleString() : value;
		            case 'currency':
		                return typeof value === 'number'
		                    ? new Intl.NumberFormat('en-US', { style: 'currency', currency: column.currency || 'USD' }).format(value)
		                    : value;
		            case 'boolean':
		                return value ? '✓' : '✗';
		            case 'badge':
		                return value;
		            default:
		                return String(value);
		        }
		    },

		    getBadgeClasses(column, value) {
		        const variants = column.badgeVariants || {};
		        const variant = variants[value] || 'default';
		        const baseClasses = 'inline-flex items-center px-2 py-0.5 rounded-full text-xs font-medium';
		        const variantClasses = {
		            default: 'bg-slate-100 text-slate-800',
		            success: 'bg-emerald-100 text-emerald-800',
		            warning: 'bg-amber-100 text-amber-800',
		            error: 'bg-red-100 text-red-800',
		            info: 'bg-indigo-100 text-indigo-800',
		            primary: 'bg-indigo-100 text-indigo-800'
		        };
		        return `${baseClasses} ${variantClasses[variant] || variantClasses.default}`;
		    },

		    // Export (if enabled)
		    exportData(format) {
		        if (format === 'csv') {
		            this.exportCSV();
		        } else if (format === 'json') {
		            this.exportJSON();
		        }
		    },

		    exportCSV() {
		        const visibleCols = this.columns.filter(c => this.isColumnVisible(c.key));
		        const headers = visibleCols.map(c => c.label).join(',');
		        const rows = this.data.map(row =>
		            visibleCols.map(c => {
		                const val = this.formatCellValue(row, c);
		                return `"${String(val).replace(/"/g, '""')}"`;
		            }).join(',')
		        ).join('\n');

		        const csv = `${headers}\n${rows}`;
		        const blob = new Blob([csv], { type: 'text/csv' });
		        const url = URL.createObjectURL(blob);
		        const a = document.createElement('a');
		        a.href = url;
		        a.download = 'export.csv';
		        a.click();
		        URL.revokeObjectURL(url);
		    },

		    exportJSON() {
		        const blob = new Blob([JSON.stringify(this.data, null, 2)], { type: 'application/json' });
		        const url = URL.createObjectURL(blob);
		        const a = document.createElement('a');
		        a.href = url;
		        a.download = 'export.json';
		        a.click();
		        URL.revokeObjectURL(url);
		    }
		}
		""";
	}

	/// <summary>
	/// Turns the columns collected by the child tag helpers into a JavaScript array literal, one
	/// object per column in collection order. That order is the display order in the heading, the
	/// body, the column menu and the CSV export, because every template filters this array rather
	/// than reading visibleColumns.
	/// </summary>
	private string BuildColumnsJson(LorvivioTableContext tableContext)
	{
		// string.Join below enumerates this projection once, so each column object is formatted a
		// single time.
		var columns = tableContext.Columns.Select(col =>
		{
			// These are the fields every column gets. Booleans go through ToString().ToLower()
			// because C# prints True and False, which are not JavaScript literals. type selects
			// the formatCellValue case: date and datetime use locale date strings, number uses
			// locale grouping, and boolean and badge get their own cell templates, with boolean
			// showing a check or cross icon by the value's truthiness. Any other type prints
			// String(value), and null or undefined prints nothing.
			var parts = new List<string>
			{
				$"key: '{EscapeJavaScriptString(col.Key)}'",
				$"label: '{EscapeJavaScriptString(col.Label)}'",
				$"sortable: {col.Sortable.ToString().ToLower()}",
				$"hidden: {col.Hidden.ToString().ToLower()}",
				$"type: '{col.Type}'",
				$"align: '{col.Align}'"
			};

			// Optional properties are added only when set, so on the client they are undefined
			// otherwise.
			if (!string.IsNullOrEmpty(col.Width))
				parts.Add($"width: '{col.Width}'");
			// href may hold {path} placeholders that each cell fills from its row through
			// getNestedValue, with missing or falsy values replaced by an empty string. For
			// example, "/employees/{id}" on a row with id 7 becomes "/employees/7". A column with
			// href always renders as a link, ahead of the badge and boolean cell templates.
			if (!string.IsNullOrEmpty(col.Href))
				parts.Add($"href: '{EscapeJavaScriptString(col.Href)}'");
			// hrefTarget becomes the link's target attribute; without it, links use _self.
			if (!string.IsNullOrEmpty(col.HrefTarget))
				parts.Add($"hrefTarget: '{col.HrefTarget}'");
			// currency is the currency code passed to Intl.NumberFormat, which formats with the
			// en-US locale and falls back to USD. 1234.5 becomes $1,234.50, and non-numeric values
			// in a currency column are shown unchanged.
			if (!string.IsNullOrEmpty(col.Currency))
				parts.Add($"currency: '{col.Currency}'");
			// badgeVariants maps a cell value to a variant name. getBadgeClasses looks up the raw
			// value, and an unmatched value or an unknown variant name falls back to default. The
			// recognised names are default, success, warning, error, info and primary.
			if (col.BadgeVariants != null)
			{
				// Each pair becomes 'key': 'value', so a map of Active to success and Left to
				// error turns into 'Active': 'success', 'Left': 'error'.
				var variantsJson = string.Join(", ", col.BadgeVariants.Select(kv => $"'{EscapeJavaScriptString(kv.Key)}': '{EscapeJavaScriptString(kv.Value)}'"));
				// The triple braces in the interpolated string produce one literal brace on each
				// side of the joined pairs.
				parts.Add($"badgeVariants: {{{variantsJson}}}");
			}

			// For a salary column this gives {key: 'salary', label: 'Salary', sortable: true,
			// hidden: false, type: 'currency', align: 'right'}, followed by any optional
			// properties that were set.
			return "{" + string.Join(", ", parts) + "}";
		});

		// An empty column collection produces [], which leaves the heading and rows without data
		// cells and gives the state rows a colspan of 0, or 1 with selection.
		return "[" + string.Join(", ", columns) + "]";
	}

	/// <summary>
	/// Rows are keyed by getRowId, which is the value at rowIdProperty or, when that is null or
	/// missing, the row's JSON text. selectedRows stores those ids, so selection is tracked by id
	/// rather than position. Clicking a row only moves focusedRowIndex; checkboxes and links stop
	/// the click, so ticking a box or following a link does not also move focus. Selected rows get
	/// bg-indigo-50 and lose striping and hover. With Striped, rows at odd indexes (the second,
	/// fourth and so on) get bg-slate-50.
	/// </summary>
	private string BuildTableHtml(LorvivioTableContext tableContext, string componentId)
	{
		// RowHeight picks the vertical padding for heading and body cells: compact gives py-2,
		// relaxed gives py-5, and any other value, normal included, falls back to py-3.
		var paddingClass = RowHeight switch
		{
			"compact" => "py-2",
			"relaxed" => "py-5",
			_ => "py-3"
		};

		// MaxHeight is appended to the wrapper's class list along with overflow-y-auto, and the
		// sticky thead keeps headings visible while the body scrolls. A heading is clickable only
		// when its column is sortable and EnableSorting was true at render. sort toggles asc and
		// desc on the current column, starts a new column at asc, and returns to page 1. The body
		// shows one of four exclusive states: loading, error, empty or data. Each non-data state
		// is one cell spanning the visible columns plus one with selection, so four columns with
		// selection give a colspan of 5.
		return $$"""

		<!-- Header -->
		{{BuildHeaderHtml()}}

		<!-- Table Container -->
		<div class="overflow-x-auto{{(string.IsNullOrEmpty(MaxHeight) ? "" : $" overflow-y-auto {MaxHeight}")}}">
		    <table class="min-w-full divide-y divide-slate-200">
		        <!-- Table Head -->
		        <thead class="bg-slate-50 sticky top-0 z-10">
		            <tr>
		                {{(EnableSelection ? $"""
		                <th scope="col" class="w-12 px-4 py-3">
		                    <input
		                        type="checkbox"
		                        {(EnableMultiSelect ? "" : "disabled")}
		                        :checked="allSelected"
		                        :indeterminate="someSelected"
		                        @change="toggleSelectAll()"
		                        class="h-4 w-4 text-indigo-600 border-slate-300 rounded focus:ring-indigo-500"
		                    >
		                </th>
		                """ : "")}}
		                <template x-for="column in columns.filter(c => isColumnVisible(c.key))" :key="column.key">
		                    <th
		                        scope="col"
		                        :style="getColumnStyle(column.key)"
		                        :class="{
		                            'cursor-pointer select-none hover:bg-slate-100': column.sortable && {{EnableSorting.ToString().ToLower()}},
		                            'text-left': column.align === 'left',
		                            'text-center': column.align === 'center',
		                            'text-right': column.align === 'right'
		                        }"
		                        class="px-4 {{paddingClass}} text-xs font-semibold text-slate-600 uppercase tracking-wider relative group"
		                        @click="column.sortable && {{EnableSorting.ToString().ToLower()}} ? sort(column.key) : null"
		                    >
		                        <div class="flex items-center gap-2" :class="{ 'justify-end': column.align === 'right', 'justify-center': column.align === 'center' }">
		                            <span x-text="column.label"></span>
		                            <template x-if="column.sortable && {{EnableSorting.ToString().ToLower()}}">
		                                <span class="flex flex-col">
		                                    <svg class="w-3 h-3 -mb-1" :class="sortColumn === column.key && sortDirection === 'asc' ? 'text-indigo-600' : 'text-slate-300'" viewBox="0 0 24 24" fill="currentColor">
		                                        <path d="M7 14l5-5 5 5z"/>
		                                    </svg>
		                                    <svg class="w-3 h-3" :class="sortColumn === column.key && sortDirection === 'desc' ? 'text-indigo-600' : 'text-slate-300'" viewBox="0 0 24 24" fill="currentColor">
		                                        <path d="M7 10l5 5 5-5z"/>
		                                    </svg>
		                                </span>
		                            </template>
		                        </div>
		                        {{(EnableColumnResize ? """
		                        <div
		                            class="absolute right-0 top-0 h-full w-1 cursor-col-resize bg-slate-300 opacity-0 group-hover:opacity-100"
		                            @mousedown.prevent="startResize($event, column.key)"
		                        ></div>
		                        """ : "")}}
		                    </th>
		                </template>
		            </tr>
		        </thead>

		        <!-- Table Body -->
		        <tbody class="bg-white divide-y divide-slate-200">
		            <!-- Loading State -->
		            <template x-if="loading">
		                <tr>
		                    <td :colspan="columns.filter(c => isColumnVisible(c.key)).length{{(EnableSelection ? " + 1" : "")}}" class="px-4 py-12 text-center">
		                        <div class="flex flex-col items-center justify-center gap-3">
		                            <svg class="animate-spin h-8 w-8 text-indigo-500" xmlns="http://www.w3.org/2000/svg" fill="none" viewBox="0 0 24 24">
		                                <circle class="opacity-25" cx="12" cy="12" r="10" stroke="currentColor" stroke-width="4"></circle>
		                                <path class="opacity-75" fill="currentColor" d="M4 12a8 8 0 018-8V0C5.373 0 0 5.373 0 12h4zm2 5.291A7.962 7.962 0 014 12H0c0 3.042 1.135 5.824 3 7.938l3-2.647z"></path>
		                            </svg>
		                            <span class="text-sm text-slate-500">{{EscapeHtml(LoadingMessage)}}</span>
		                        </div>
		                    </td>
		                </tr>
		            </template>

		            <!-- Error State -->
		            <template x-if="!loading && error">
		                <tr>
		                    <td :colspan="columns.filter(c => isColumnVisible(c.key)).length{{(EnableSelection ? " + 1" : "")}}" class="px-4 py-12 text-center">
		                        <div class="flex flex-col items-center justify-center gap-3">
		                            <svg class="h-8 w-8 text-red-400" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                                <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M12 9v2m0 4h.01m-6.938 4h13.856c1.54 0 2.502-1.667 1.732-3L13.732 4c-.77-1.333-2.694-1.333-3.464 0L3.34 16c-.77 1.333.192 3 1.732 3z" />
		                            </svg>
		                            <span class="text-sm text-red-600">{{EscapeHtml(ErrorMessage)}}</span>
		                            <span class="text-xs text-slate-500" x-text="error"></span>
		                            <button @click="refresh()" class="mt-2 px-4 py-2 text-sm font-medium text-white bg-indigo-600 rounded-md hover:bg-indigo-700 focus:outline-none focus:ring-2 focus:ring-indigo-500">
		                                Try Again
		                            </button>
		                        </div>
		                    </td>
		                </tr>
		            </template>

		            <!-- Empty State -->
		            <template x-if="!loading && !error && !hasData">
		                <tr>
		                    <td :colspan="columns.filter(c => isColumnVisible(c.key)).length{{(EnableSelection ? " + 1" : "")}}" class="px-4 py-12 text-center">
		                        <div class="flex flex-col items-center justify-center gap-3">
		                            <svg class="h-12 w-12 text-slate-300" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                                <path stroke-linecap="round" stroke-linejoin="round" stroke-width="1" d="M20 13V6a2 2 0 00-2-2H6a2 2 0 00-2 2v7m16 0v5a2 2 0 01-2 2H6a2 2 0 01-2-2v-5m16 0h-2.586a1 1 0 00-.707.293l-2.414 2.414a1 1 0 01-.707.293h-3.172a1 1 0 01-.707-.293l-2.414-2.414A1 1 0 006.586 13H4" />
		                            </svg>
		                            <span class="text-sm text-slate-500">{{EscapeHtml(EmptyMessage)}}</span>
		                        </div>
		                    </td>
		                </tr>
		            </template>

		            <!-- Data Rows -->
		            <template x-if="!loading && !error && hasData">
		                <template x-for="(row, rowIndex) in data" :key="getRowId(row)">
		                    <tr
		                        :class="{
		                            'bg-indigo-50': isSelected(row),
		                            'bg-slate-50': {{Striped.ToString().ToLower()}} && rowIndex % 2 === 1 && !isSelected(row),
		                            'hover:bg-slate-50': {{Hoverable.ToString().ToLower()}} && !isSelected(row),
		                            'ring-2 ring-inset ring-indigo-500': focusedRowIndex === rowIndex
		                        }"
		                        class="transition-colors duration-150"
		                        @click="focusedRowIndex = rowIndex"
		                    >
		                        {{(EnableSelection ? $"""
		                        <td class="w-12 px-4 {paddingClass}">
		                            <input
		                                type="checkbox"
		                                :checked="isSelected(row)"
		                                @change="toggleSelectRow(row)"
		                                @click.stop
		                                class="h-4 w-4 text-indigo-600 border-slate-300 rounded focus:ring-indigo-500"
		                            >
		                        </td>
		                        """ : "")}}
		                        <template x-for="column in columns.filter(c => isColumnVisible(c.key))" :key="column.key">
		                            <td
		                                :style="getColumnStyle(column.key)"
		                                :class="{
		                                    'text-left': column.align === 'left',
		                                    'text-center': column.align === 'center',
		                                    'text-right': column.align === 'right'
		                                }"
		                                class="px-4 {{paddingClass}} text-sm text-slate-900 whitespace-nowrap"
		                            >
		                                <!-- Link Cell -->
		                                <template x-if="column.href">
		                                    <a
		                                        :href="column.href.replace(/\{([^}]+)\}/g, (m, k) => getNestedValue(row, k) || '')"
		                                        :target="column.hrefTarget || '_self'"
		                                        class="text-indigo-600 hover:text-indigo-900 hover:underline"
		                                        @click.stop
		                                        x-text="formatCellValue(row, column)"
		                                    ></a>
		                                </template>

		                                <!-- Badge Cell -->
		                                <template x-if="!column.href && column.type === 'badge'">
		                                    <span
		                                        :class="getBadgeClasses(column, getNestedValue(row, column.key))"
		                                        x-text="formatCellValue(row, column)"
		                                    ></span>
		                                </template>

		                                <!-- Boolean Cell -->
		                                <template x-if="!column.href && column.type === 'boolean'">
		                                    <span :class="getNestedValue(row, column.key) ? 'text-emerald-600' : 'text-slate-400'">
		                                        <template x-if="getNestedValue(row, column.key)">
		                                            <svg class="w-5 h-5" fill="currentColor" viewBox="0 0 20 20">
		                                                <path fill-rule="evenodd" d="M16.707 5.293a1 1 0 010 1.414l-8 8a1 1 0 01-1.414 0l-4-4a1 1 0 011.414-1.414L8 12.586l7.293-7.293a1 1 0 011.414 0z" clip-rule="evenodd"/>
		                                            </svg>
		                                        </template>
		                                        <template x-if="!getNestedValue(row, column.key)">
		                                            <svg class="w-5 h-5" fill="currentColor" viewBox="0 0 20 20">
		                                                <path fill-rule="evenodd" d="M4.293 4.293a1 1 0 011.414 0L10 8.586l4.293-4.293a1 1 0 111.414 1.414L11.414 10l4.293 4.293a1 1 0 01-1.414 1.414L10 11.414l-4.293 4.293a1 1 0 01-1.414-1.414L8.586 10 4.293 5.707a1 1 0 010-1.414z" clip-rule="evenodd"/>
		                                            </svg>
		                                        </template>
		                                    </span>
		                                </template>

		                                <!-- Default Cell -->
		                                <template x-if="!column.href && column.type !== 'badge' && column.type !== 'boolean'">
		                                    <span x-text="formatCellValue(row, column)"></span>
		                                </template>
		                            </td>
		                        </template>
		                    </tr>
		                </template>
		            </template>
		        </tbody>
		    </table>
		</div>

		<!-- Footer -->
		{{BuildFooterHtml()}}
		""";
	}

	/// <summary>
	/// Builds the title and control bar. The column and export menus each keep their own open flag
	/// in a nested x-data and close on an outside click, and the refresh button is disabled while
	/// loading.
	/// </summary>
	private string BuildHeaderHtml()
	{
		// Description is not part of this test, so with no Title and every control off, it is not
		// rendered either.
		if (string.IsNullOrEmpty(Title) && !EnableSearch && !EnableColumnToggle && !EnableExport && !EnableRefresh)
			return "";

		// Each keystroke in the search box cancels the pending timer and starts a new one. Only
		// after SearchDebounce milliseconds without input does the grid go to page 1 and fetch, so
		// typing "ann" quickly sends one request. toggleColumn removes or appends a key in
		// visibleColumns, but display order still follows the columns array. CSV export writes the
		// visible labels, then each row's formatted values in double quotes with inner quotes
		// doubled, so a"b becomes "a""b". JSON export writes the raw rows of the current page.
		return $$"""

		<div class="px-4 py-4 border-b border-slate-200">
		    <div class="flex flex-col md:flex-row md:items-center md:justify-between gap-4">
		        <!-- Title Section -->
		        <div class="flex-1">
		            {{(string.IsNullOrEmpty(Title) ? "" : "<h2 class=\"text-lg font-semibold text-slate-900\">" + EscapeHtml(Title) + "</h2>")}}
		            {{(string.IsNullOrEmpty(Description) ? "" : "<p class=\"mt-1 text-sm text-slate-500\">" + EscapeHtml(Description) + "</p>")}}
		        </div>

		        <!-- Controls Section -->
		        <div class="flex flex-wrap items-center gap-3">
		            {{(EnableSearch ? $$"""
		            <div class="relative">
		                <input
		                    type="text"
		                    x-model="search"
		                    @input="handleSearch()"
		                    placeholder="{{EscapeHtmlAttribute(SearchPlaceholder)}}"
		                    class="w-full md:w-64 pl-10 pr-4 py-2 text-sm border border-slate-300 rounded-xl focus:ring-2 focus:ring-indigo-500 focus:border-indigo-500"
		                >
		                <svg class="absolute left-3 top-2.5 h-4 w-4 text-slate-400" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                    <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M21 21l-6-6m2-5a7 7 0 11-14 0 7 7 0 0114 0z" />
		                </svg>
		            </div>
		            """ : "")}}

		            {{(EnableColumnToggle ? """
		            <div x-data="{ open: false }" class="relative">
		                <button
		                    @click="open = !open"
		                    class="inline-flex items-center px-3 py-2 text-sm font-medium text-slate-700 bg-white border border-slate-300 rounded-xl hover:bg-slate-50 focus:outline-none focus:ring-2 focus:ring-indigo-500"
		                >
		                    <svg class="w-4 h-4 mr-2" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M9 12h6m-6 4h6m2 5H7a2 2 0 01-2-2V5a2 2 0 012-2h5.586a1 1 0 01.707.293l5.414 5.414a1 1 0 01.293.707V19a2 2 0 01-2 2z" />
		                    </svg>
		                    Columns
		                </button>
		                <div
		                    x-show="open"
		                    @click.away="open = false"
		                    x-transition
		                    class="absolute right-0 z-20 mt-2 w-48 bg-white rounded-xl shadow-lg border border-slate-200 py-1"
		                >
		                    <template x-for="column in columns" :key="column.key">
		                        <label class="flex items-center px-4 py-2 hover:bg-slate-50 cursor-pointer">
		                            <input
		                                type="checkbox"
		                                :checked="isColumnVisible(column.key)"
		                                @change="toggleColumn(column.key)"
		                                class="h-4 w-4 text-indigo-600 border-slate-300 rounded focus:ring-indigo-500"
		                            >
		                            <span class="ml-2 text-sm text-slate-700" x-text="column.label"></span>
		                        </label>
		                    </template>
		                </div>
		            </div>
		            """ : "")}}

		            {{(EnableExport ? """
		            <div x-data="{ open: false }" class="relative">
		                <button
		                    @click="open = !open"
		                    class="inline-flex items-center px-3 py-2 text-sm font-medium text-slate-700 bg-white border border-slate-300 rounded-xl hover:bg-slate-50 focus:outline-none focus:ring-2 focus:ring-indigo-500"
		                >
		                    <svg class="w-4 h-4 mr-2" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M12 10v6m0 0l-3-3m3 3l3-3m2 8H7a2 2 0 01-2-2V5a2 2 0 012-2h5.586a1 1 0 01.707.293l5.414 5.414a1 1 0 01.293.707V19a2 2 0 01-2 2z" />
		                    </svg>
		                    Export
		                </button>
		                <div
		                    x-show="open"
		                    @click.away="open = false"
		                    x-transition
		                    class="absolute right-0 z-20 mt-2 w-32 bg-white rounded-xl shadow-lg border border-slate-200 py-1"
		                >
		                    <button @click="exportData('csv'); open = false" class="w-full text-left px-4 py-2 text-sm text-slate-700 hover:bg-slate-50">CSV</button>
		                    <button @click="exportData('json'); open = false" class="w-full text-left px-4 py-2 text-sm text-slate-700 hover:bg-slate-50">JSON</button>
		                </div>
		            </div>
		            """ : "")}}

		            {{(EnableRefresh ? """
		            <button
		                @click="refresh()"
		                :disabled="loading"
		                class="inline-flex items-center px-3 py-2 text-sm font-medium text-slate-700 bg-white border border-slate-300 rounded-xl hover:bg-slate-50 focus:outline-none focus:ring-2 focus:ring-indigo-500 disabled:opacity-50"
		            >
		                <svg :class="{ 'animate-spin': loading }" class="w-4 h-4" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                    <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M4 4v5h.582m15.356 2A8.001 8.001 0 004.582 9m0 0H9m11 11v-5h-.581m0 0a8.003 8.003 0 01-15.357-2m15.357 2H15" />
		                </svg>
		            </button>
		            """ : "")}}
		        </div>
		    </div>
		</div>
		""";
	}

	/// <summary>
	/// Builds the pagination footer. When EnablePagination is false it is left out entirely, and
	/// the page-size selector and record count go with it, while fetchData still sends page 1 and
	/// pageSize. The page-size select calls changePageSize, which parses the value to an integer
	/// and returns to page 1 before fetching, so the page number never points past the new last
	/// page.
	/// </summary>
	private string BuildFooterHtml()
	{
		// With pagination off, no footer markup is added and the table ends after its body.
		if (!EnablePagination)
			return "";

		// totalPages is ceil(total / pageSize) with a minimum of 1, so a total of 0 still shows
		// page 1. The info line uses startRecord and endRecord: page 3 at size 10 with 25 results
		// shows 21 to 25. pageRange shows up to five consecutive pages around the current one,
		// shifted to stay in range, plus the first and last pages and '...' for gaps. With 10
		// pages, page 5 gives 1 ... 3 4 5 6 7 ... 10, page 1 gives 1 2 3 4 5 ... 10, and page 10
		// gives 1 ... 6 7 8 9 10. goToPage ignores '...' and any page outside 1 to totalPages.
		return $$"""

		<div class="px-4 py-3 border-t border-slate-200 bg-slate-50">
		    <div class="flex flex-col md:flex-row md:items-center md:justify-between gap-4">
		        <!-- Info -->
		        <div class="text-sm text-slate-600">
		            <template x-if="total > 0">
		                <span>
		                    Showing <span class="font-medium" x-text="startRecord"></span> to
		                    <span class="font-medium" x-text="endRecord"></span> of
		                    <span class="font-medium" x-text="total"></span> results
		                </span>
		            </template>
		            <template x-if="total === 0 && !loading">
		                <span>No results</span>
		            </template>
		        </div>

		        <!-- Controls -->
		        <div class="flex items-center gap-4">
		            {{(EnablePageSizeSelector ? """
		            <div class="flex items-center gap-2">
		                <label class="text-sm text-slate-600">Per page:</label>
		                <select
		                    x-model="pageSize"
		                    @change="changePageSize($event.target.value)"
		                    class="text-sm border-slate-300 rounded-md focus:ring-indigo-500 focus:border-indigo-500"
		                >
		                    <template x-for="size in pageSizeOptions" :key="size">
		                        <option :value="size" x-text="size"></option>
		                    </template>
		                </select>
		            </div>
		            """ : "")}}

		            <!-- Pagination -->
		            <nav class="flex items-center gap-1">
		                <!-- First -->
		                <button
		                    @click="goToPage(1)"
		                    :disabled="page === 1"
		                    :class="{ 'opacity-50 cursor-not-allowed': page === 1 }"
		                    class="p-2 text-slate-600 hover:bg-slate-200 rounded-md disabled:hover:bg-transparent"
		                >
		                    <svg class="w-4 h-4" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M11 19l-7-7 7-7m8 14l-7-7 7-7" />
		                    </svg>
		                </button>

		                <!-- Previous -->
		                <button
		                    @click="goToPage(page - 1)"
		                    :disabled="page === 1"
		                    :class="{ 'opacity-50 cursor-not-allowed': page === 1 }"
		                    class="p-2 text-slate-600 hover:bg-slate-200 rounded-md disabled:hover:bg-transparent"
		                >
		                    <svg class="w-4 h-4" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M15 19l-7-7 7-7" />
		                    </svg>
		                </button>

		                <!-- Page Numbers -->
		                <template x-for="(p, i) in pageRange" :key="p === '...' ? 'gap-' + i : p">
		                    <button
		                        @click="goToPage(p)"
		                        :disabled="p === '...'"
		                        :class="{
		                            'bg-indigo-600 text-white': page === p,
		                            'text-slate-700 hover:bg-slate-200': page !== p && p !== '...',
		                            'cursor-default': p === '...'
		                        }"
		                        class="min-w-[2rem] h-8 px-2 text-sm font-medium rounded-md"
		                        x-text="p"
		                    ></button>
		                </template>

		                <!-- Next -->
		                <button
		                    @click="goToPage(page + 1)"
		                    :disabled="page === totalPages"
		                    :class="{ 'opacity-50 cursor-not-allowed': page === totalPages }"
		                    class="p-2 text-slate-600 hover:bg-slate-200 rounded-md disabled:hover:bg-transparent"
		                >
		                    <svg class="w-4 h-4" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M9 5l7 7-7 7" />
		                    </svg>
		                </button>

		                <!-- Last -->
		                <button
		                    @click="goToPage(totalPages)"
		                    :disabled="page === totalPages"
		                    :class="{ 'opacity-50 cursor-not-allowed': page === totalPages }"
		                    class="p-2 text-slate-600 hover:bg-slate-200 rounded-md disabled:hover:bg-transparent"
		                >
		                    <svg class="w-4 h-4" fill="none" viewBox="0 0 24 24" stroke="currentColor">
		                        <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M13 5l7 7-7 7M5 5l7 7-7 7" />
		                    </svg>
		                </button>
		            </nav>
		        </div>
		    </div>
		</div>
		""";
	}
}
